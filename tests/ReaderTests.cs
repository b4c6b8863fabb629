/*
 * SimulatedReader sets up one reader for a test: a pseudo-terminal pair, a state file next to its
 * reader end, the reader simulator process on the other end, and a Manager that adds the opened
 * port as a reader. Its constructor returns only once the reader has finished the requests it
 * sends on being added. Tests talk through Step, which subscribes to the answer event before
 * sending, so a fast reply is not missed. Tests change what the simulator reports by rewriting the
 * state file. ReaderTests builds a fresh SimulatedReader for every test, as xUnit makes a new
 * class instance per test, and disposes it afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using ReaderManagement;
using Xunit;

namespace Tests
{
    // A reader added through the Manager on a pty, with the reader simulator from stubs/ on the other end.
    public sealed class SimulatedReader : IDisposable
    {
        public const string Tag1 = "E004015000000001";
        public const string Tag2 = "E004015000000002";
        /// <summary>
        /// Each line is a tag: its UID, its block count (R7 reads 28 back for Tag1), a 4 matching
        /// the 4-byte blocks the tests read, then the memory text.
        /// </summary>
        public static readonly string[] DefaultState = { "tag=" + Tag1 + ",28,4,GALNEREL TAG MEMORY CONTENT", "tag=" + Tag2 + ",8,4,SECOND TAG" };
        public readonly PtyPair Pty = new PtyPair();
        /// <summary>
        /// Placed beside the reader end of the pty; tests rewrite it while the simulator runs.
        /// </summary>
        public readonly string State;
        public readonly Manager Manager = new Manager(null, false, false, false);
        public readonly RfidReader Reader;
        public readonly SerialPort Port;
        readonly Process simulator;

        /// <summary>
        /// With no lines given, the simulator starts from DefaultState.
        /// </summary>
        public SimulatedReader(params string[] state)
        {
            State = Path.Combine(Path.GetDirectoryName(Pty.Port), "state.txt");
            File.WriteAllLines(State, state.Length > 0 ? state : DefaultState);
            simulator = Hosts.StartStub("ReaderSimulator", $"\"{Pty.Other}\" \"{State}\"", "ready");
            Port = new SerialPort(Pty.Port, 115200);
            Port.Open();
            // Adding the reader makes it send its start-up requests over the pty to the simulator.
            Manager.AddReader(Port, "RFID HF Reader", true, true, false);
            Reader = Manager.GetReader(Pty.Port);
            // the ISO modes are the last of the requests that the reader sends when it is added
            Wait(() => Reader.IsoselectEnabled);
        }

        /// <summary>
        /// Up to 200 checks 25 ms apart, about 5 s, then one last assert so a condition that is
        /// still false fails.
        /// </summary>
        public static void Wait(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(25);
            Assert.True(condition());
        }

        // Subscribes to the answer and sends the request; fails when the answer does not come.
        public static void Step(Action<Action> subscribeAndSend, int timeout = 5000)
        {
            ManualResetEventSlim answered = new ManualResetEventSlim();
            // Passes Set as the callback the caller invokes from its event handler. Subscribing
            // must happen before sending inside the caller's lambda.
            subscribeAndSend(answered.Set);
            // Wait returns false once the timeout passes, which fails the test.
            Assert.True(answered.Wait(timeout));
        }

        // The reader stops answering.
        public void Silence()
        {
            simulator.Kill();
            // Waits for the exit so the process is gone before the caller writes to or reads from
            // the pty.
            simulator.WaitForExit();
        }

        public void Dispose()
        {
            // Readers go first, while the pty still exists, then the simulator, then the pty
            // itself.
            Manager.RemoveReader(null);
            Silence();
            Pty.Dispose();
        }
    }

    public class ReaderTests : IDisposable
    {
        readonly SimulatedReader sim = new SimulatedReader();
        RfidReader Reader => sim.Reader;

        public void Dispose() => sim.Dispose();

        static void Step(Action<Action> subscribeAndSend) => SimulatedReader.Step(subscribeAndSend);

        [Fact]
        public void R3_ReaderInformation()
        {
            // Loads serial number, firmware data, antenna count and scan mode from the simulator
            // into Infos.
            Step(done => { Reader.getReaderInformationsSuccessful += (s, e) => done(); Reader.UpdateReaderInformations(); });

            RfidReaderInfos infos = Reader.Infos;
            Assert.Equal("12345678", infos.SerialNumber);
            Assert.Equal("2.14", infos.FirmwareVersion);
            Assert.Equal("100", infos.FirmwareBuild);
            Assert.Equal("Jan 01 2026", infos.FirmwareDate);
            Assert.Equal(4, infos.AntennaeCount);
            Assert.Equal(0, infos.ScanMode);
            // 2.14 is at least 2.06, but 2.14.1 is a longer, greater version than 2.14, so the
            // second check is false.
            Assert.True(Reader.FirmwareVersionGreaterOrEqualThan("2.06"));
            Assert.False(Reader.FirmwareVersionGreaterOrEqualThan("2.14.1"));
        }

        [Fact]
        public void R4_Reset()
        {
            // ResetReader(1000) must report success within the default 5 s.
            Step(done => { Reader.readerResetSuccessful += (s, e) => done(); Reader.ResetReader(1000); });
        }

        [Fact]
        public void R5_Inventory()
        {
            ConcurrentQueue<TagChangedEventArgs> changes = new ConcurrentQueue<TagChangedEventArgs>();
            Reader.tagChanged += (s, e) => changes.Enqueue(e);

            Step(done => { Reader.inventoryScanComplete += (s, e) => done(); Reader.InventoryScan(true); });

            // Tags are listed in the same order as the lines of the simulator's state file.
            Assert.Equal(new[] { SimulatedReader.Tag1, SimulatedReader.Tag2 }, Reader.GetTagList().Select(t => t.Uid));
            // The tagChanged events are waited for rather than counted at once, as they can arrive
            // after the completion event.
            SimulatedReader.Wait(() => changes.Count == 2);
            Assert.All(changes, c => Assert.Equal(TagListAction.TagAdded, c.Action));
        }

        [Fact]
        public void R6_ScanMode_ReportsTagsEnteringAndLeavingTheField()
        {
            ConcurrentQueue<TagChangedEventArgs> changes = new ConcurrentQueue<TagChangedEventArgs>();
            Reader.tagChanged += (s, e) => changes.Enqueue(e);

            // Turns scan mode on; the reader then reports tags by itself, with no inventory
            // request.
            Step(done => { Reader.changeScanModeSuccessful += (s, e) => done(); Reader.ChangeScanMode(true, true, true, true, false, false, false); });
            Assert.Equal(1, Reader.ScanModeStatus);
            SimulatedReader.Wait(() => Reader.TagCount == 2);
            // Tag1 is reported on antenna 1.
            Assert.Equal(1, Reader.GetTag(SimulatedReader.Tag1).AntennaList[0].AntennaNumber);

            // Keeping only the first line takes Tag2 out of the field, which must be reported as a
            // removal.
            File.WriteAllLines(sim.State, SimulatedReader.DefaultState.Take(1));
            SimulatedReader.Wait(() => Reader.TagCount == 1);
            SimulatedReader.Wait(() => changes.Any(c => c.Action == TagListAction.TagRemoved && c.Tag.Uid == SimulatedReader.Tag2));

            // Reads the mode back from the reader; ScanModeF is checked after this answer.
            Step(done => { Reader.updateScanModeSuccessful += (s, e) => done(); Reader.UpdateScanMode(); });
            Assert.Equal(ScanModeFlags.Enable | ScanModeFlags.AC | ScanModeFlags.Ant | ScanModeFlags.Rssi, Reader.ScanModeF);

            // a numeric scan mode waits for its confirmation before the next request goes out
            Step(done => { Reader.changeScanModeSuccessful += (s, e) => done(); Reader.ChangeScanMode((short)0); Reader.UpdateHfFieldStatus(); });
            Assert.Equal(0, Reader.ScanModeStatus);
        }

        [Fact]
        public void R7_TagMemory_WholeTagAndAddressed()
        {
            Step(done => { Reader.tagSystemInformationReceived += (s, e) => done(); Reader.ScanForTagSystemInformation(); });
            // The system information is that of Tag1, with its 28 blocks.
            Assert.Equal(SimulatedReader.Tag1, Reader.TagInformation.Uid);
            Assert.Equal(28, Reader.TagInformation.BlockCount);

            Step(done => { Reader.readTagMemorySuccessful += (s, e) => done(); Reader.ReadTagMemory(); });
            byte[,] memory = Reader.GetTagMemory();
            // Row 0 holds the first 4-byte block, which is the start of Tag1's memory text.
            Assert.Equal("GALN", Encoding.ASCII.GetString(new[] { memory[0, 0], memory[0, 1], memory[0, 2], memory[0, 3] }));

            // Changes the first byte of block 1, so bytes 4 to 7 go from EREL to XREL.
            memory[1, 0] = (byte)'X';
            Step(done => { Reader.writeTagMemorySuccessful += (s, e) => done(); Reader.WriteTagMemory(memory, true); });

            string read = null;
            // Subscribed before the Step's own handler, so it runs first and read is already set
            // when done fires. It stays subscribed for the later reads.
            Reader.readSelectedTagMemorySuccessful += (s, e) => read = e.MemoryString;
            Step(done => { Reader.readSelectedTagMemorySuccessful += (s, e) => done(); Reader.ReadTagMemory(SimulatedReader.Tag1, 0, 8); });
            // Bytes 0 to 7 after the write: block 0, GALN, plus the changed block 1, XREL.
            Assert.Equal("GALNXREL", read);

            // Writes ## at byte address 2 of Tag2.
            Step(done => { Reader.writeSelectedTagMemorySuccessful += (s, e) => done(); Reader.WriteTagMemory(SimulatedReader.Tag2, 2, new byte[] { (byte)'#', (byte)'#' }); });
            Step(done => { Reader.readSelectedTagMemorySuccessful += (s, e) => done(); Reader.ReadTagMemoryBlock(SimulatedReader.Tag2, 0, 1); });
            // Block 0 of Tag2 was SECO; bytes 2 and 3 now hold ##, giving SE##.
            Assert.Equal("SE##", read);
        }

        [Fact]
        public void R8_Leds()
        {
            // Sets LED 3 to state 2.
            Step(done => { Reader.setLEDStateSuccessful += (s, e) => done(); Reader.SetLEDStateSingle(3, 2); });

            short state = -1;
            Step(done => { Reader.getLEDStateSingleSuccessful += (s, e) => { state = e.State; done(); }; Reader.GetLEDStateSingle(3); });
            Assert.Equal(2, state);
            string states = null;
            Step(done => { Reader.getAllLEDStatesSuccessful += (s, e) => { states = e.States; done(); }; Reader.GetAllLEDStates(); });
            // One digit per LED, counted from 0: the fourth digit is LED 3, in state 2.
            Assert.Equal("00020000", states);
        }

        [Fact]
        public void R9_Registers_ConfigRegisters_Reflect()
        {
            // Three requests in a row, and only the last answer ends the step. The register write
            // has to land before the read, or ConfigRegisterContent[12] would not be 0xFF.
            Step(done => { Reader.readConfigRegisterSuccessful += (s, e) => done(); Reader.WriteRegister(0x1A, 0xC3); Reader.WriteConfigRegister(12, 0xFF); Reader.ReadConfigRegister(12); });
            Assert.Equal(0xFF, Reader.ConfigRegisterContent[12]);

            List<ReadRegisterEventArgs> read = new List<ReadRegisterEventArgs>();
            // Two answers come, one per register. The lock keeps the count right if handlers run
            // on different threads, and done fires on the second answer.
            Step(done => { Reader.readRegisterSuccessful += (s, e) => { lock (read) { read.Add(e); if (read.Count == 2) done(); } }; Reader.ReadRegisterMulti(new byte[] { 0x1A, 0x1B }); });
            Assert.Equal(0xC3, Reader.RegisterContent[0x1A]);
            // 0x1A holds the 0xC3 written above, while 0x1B, never written, reads 0.
            Assert.Contains(read, r => r.Register == 0x1B && r.Content == 0);

            ReflectEventArgs reflected = null;
            Step(done => { Reader.reflectSuccessful += (s, e) => { reflected = e; done(); }; Reader.Reflect("hello", 1, 2); });
            // The text comes back unchanged, and Retries reports 1, the second Reflect argument.
            Assert.Equal("hello", reflected.Answer);
            Assert.Equal(1, reflected.Retries);
        }

        [Fact]
        public void R10_ReaderMemoryOfStoredTags()
        {
            // Turns on storing of scanned tags in the reader's memory before the two inventories.
            Step(done => { Reader.setWriteTagToMemoryStateSuccessful += (s, e) => done(); Reader.SetWriteTagToMemoryState(true); });
            Step(done => { Reader.inventoryScanComplete += (s, e) => done(); Reader.InventoryScan(true); });
            Step(done => { Reader.inventoryScanComplete += (s, e) => done(); Reader.InventoryScan(false); });

            RfidReader.GetReaderMemorySizeEventArgs size = null;
            Step(done => { Reader.getReaderMemorySizeSuccessful += (s, e) => { size = e; done(); }; Reader.GetReaderMemorySize(); });
            // Two inventories of two tags each give 4 stored entries.
            Assert.Equal(4, size.InternalMemoryUsed);
            List<string> stored = null;
            Step(done => { Reader.readAllTagsFromMemorySuccessful += (s, e) => { stored = e.Result; done(); }; Reader.ReadAllTagsFromMemory(3); });
            // Entries come back in scan order, with both tags twice.
            Assert.Equal(new[] { SimulatedReader.Tag1, SimulatedReader.Tag2, SimulatedReader.Tag1, SimulatedReader.Tag2 }, stored);

            Step(done => { Reader.clearReaderMemorySuccessful += (s, e) => done(); Reader.ClearReaderMemory(); });
            Step(done => { Reader.getReaderMemorySizeSuccessful += (s, e) => { size = e; done(); }; Reader.GetReaderMemorySize(); });
            // After clearing, nothing is stored.
            Assert.Equal(0, size.InternalMemoryUsed);

            RfidReader.WriteTagToMemoryMode? mode = null;
            Step(done => { Reader.setWriteTagToMemoryModeSuccessful += (s, e) => done(); Reader.SetWriteTagToMemoryMode(RfidReader.WriteTagToMemoryMode.ringBuffer); });
            Step(done => { Reader.getWriteTagToMemoryModeSuccessful += (s, e) => { mode = e.Mode; done(); }; Reader.GetWriteTagToMemoryMode(); });
            // The mode that was set is read back unchanged.
            Assert.Equal(RfidReader.WriteTagToMemoryMode.ringBuffer, mode);
        }

        [Fact]
        public void R11_DeviceTime_OptionFlag_WritePrepare()
        {
            DateTime time = new DateTime(2030, 5, 6, 7, 8, 9);
            DateTime? read = null;
            Step(done => { Reader.setDeviceTimeSuccessful += (s, e) => done(); Reader.SetDeviceTime(time); });
            Step(done => { Reader.getDeviceTimeSuccessful += (s, e) => { read = e.Time; done(); }; Reader.GetDeviceTime(); });
            // The device clock runs on between set and get, so a value up to 5 s later is
            // accepted, but none earlier.
            Assert.InRange(read.Value - time, TimeSpan.Zero, TimeSpan.FromSeconds(5));

            bool? flag = null;
            Step(done => { Reader.setOptionFlagSuccessful += (s, e) => done(); Reader.SetOptionFlag(true); });
            Step(done => { Reader.getOptionFlagSuccessful += (s, e) => { flag = e.IsSet; done(); }; Reader.GetOptionFlag(); });
            Assert.True(flag);

            RfidReader.GetWritePrepareEventArgs prepared = null;
            Step(done => { Reader.setWritePrepareSuccessful += (s, e) => done(); Reader.SetWritePrepare(4, "PREP", null); });
            Step(done => { Reader.getWritePrepareSuccessful += (s, e) => { prepared = e; done(); }; Reader.GetWritePrepare(null); });
            Assert.Equal(4u, prepared.Index);
            Assert.Equal("PREP", prepared.Content);
            // WritePrepare writes the prepared content to the tag; reading 4 bytes from address 4
            // of Tag1 must then give PREP.
            Step(done => { Reader.writePrepareSuccessful += (s, e) => done(); Reader.WritePrepare(); });
            string memory = null;
            Step(done => { Reader.readSelectedTagMemorySuccessful += (s, e) => { memory = e.MemoryString; done(); }; Reader.ReadTagMemory(SimulatedReader.Tag1, 4, 4); });
            Assert.Equal("PREP", memory);
            Step(done => { Reader.clearWritePrepareSuccessful += (s, e) => done(); Reader.ClearWritePrepare(null); });
            // Once cleared, asking for the prepared data must fail.
            Step(done => { Reader.getWritePrepareFailed += (s, e) => done(); Reader.GetWritePrepare(null); });
        }

        [Fact]
        public void R12_FillLevelSensor()
        {
            File.AppendAllLines(sim.State, new[] { "fill_sensor=20" });
            // Gives the simulator time to take in the new sensor reading before the calibration
            // uses it.
            Thread.Sleep(300);
            // Calibrates empty at the sensor reading of 20 just written.
            Step(done => { Reader.CalibrateSensorSuccessful += (s, e) => done(); Reader.CalibrateSensor(RfidReader.SensorCalibration.Empty); });
            File.AppendAllLines(sim.State, new[] { "fill_sensor=120" });
            Thread.Sleep(300);
            // Calibrates full at the reading of 120.
            Step(done => { Reader.CalibrateSensorSuccessful += (s, e) => done(); Reader.CalibrateSensor(RfidReader.SensorCalibration.Full); });
            File.AppendAllLines(sim.State, new[] { "fill_sensor=45" });
            Thread.Sleep(300);

            RfidReader.FillLevelEventArgs level = null;
            Step(done => { Reader.GetFillLevelSuccessful += (s, e) => { level = e; done(); }; Reader.GetFillLevel(); });
            // 45 lies a quarter of the way from 20 to 120: (45 − 20) / (120 − 20) = 25 %.
            Assert.Equal(25, level.FillLevel);
            Assert.Equal(3, level.Cycles);
        }

        [Fact]
        public void R13_Display()
        {
            Step(done => { Reader.writeDisplaySuccessful += (s, e) => { Assert.Equal("Hello", e.Content); done(); }; Reader.WriteDisplay("Hello", null); });
            // A 40-character text is refused and raises the failure event.
            Step(done => { Reader.writeDisplayFailed += (s, e) => done(); Reader.WriteDisplay(new string('x', 40), null); });
        }

        [Fact]
        public void R14_Battery()
        {
            int voltage = 0, current = 0, percent = 0;
            Step(done => { Reader.getBatteryVoltageSuccessful += (s, e) => { voltage = e.Value; done(); }; Reader.GetBatteryVoltage(); });
            Step(done => { Reader.getBatteryPercentSuccessful += (s, e) => { percent = e.Value; done(); }; Reader.GetBatteryPercent(); });
            Step(done => { Reader.getBatteryCurrentSuccessful += (s, e) => { current = e.Value; done(); }; Reader.GetBatteryCurrent(); });
            Assert.Equal((3700, 80, -250), (voltage, percent, current));

            Step(done => { Reader.changeBatteryCurrentSuccessful += (s, e) => done(); Reader.ChangeBatteryCurrent(RfidReader.BatteryCurrent.mA0900); });
            Step(done => { Reader.getBatteryCurrentSuccessful += (s, e) => { current = e.Value; done(); }; Reader.GetBatteryCurrent(); });
            // After the 900 mA setting is chosen, the reported current is 900.
            Assert.Equal(900, current);

            RfidReader.GetBatteryChargeStateEventArgs charge = null;
            Step(done => { Reader.changeBatteryChargeStateSuccessful += (s, e) => done(); Reader.ChangeBatteryChargeState(false); });
            Step(done => { Reader.getBatteryChargeStateSuccessful += (s, e) => { charge = e; done(); }; Reader.GetBatteryChargeState(); });
            Assert.False(charge.ChargingEnabled);
            // with charging off the reader draws no current: a one-digit value
            Step(done => { Reader.changeBatteryCurrentSuccessful += (s, e) => done(); Reader.ChangeBatteryCurrent(RfidReader.BatteryCurrent.mA0500); });
            Step(done => { Reader.getBatteryCurrentSuccessful += (s, e) => { current = e.Value; done(); }; Reader.GetBatteryCurrent(); });
            // With charging switched off, the reported current is 0 despite the 500 mA setting.
            Assert.Equal(0, current);
        }

        [Fact]
        public void R15_FirmwareUpdate_SendsTheImageInThe4b5bLineCode()
        {
            // 37 bytes: 0, 7, 14 … 252.
            byte[] image = Enumerable.Range(0, 37).Select(i => (byte)(i * 7)).ToArray();
            int progress = 0;
            Reader.updateProgressChanged += (s, e) => Interlocked.Increment(ref progress);

            Step(done => { Reader.updateSuccessful += (s, e) => done(); Assert.True(Reader.UpdateFirmware(image)); });

            // The simulator saves what it decoded beside the state file. Matching the image shows
            // that the line-coded transfer decodes back to the original bytes.
            Assert.Equal(image, File.ReadAllBytes(sim.State + ".firmware"));
            // TotalUpdatePackets is 10 for this 37-byte image.
            Assert.Equal(10, Reader.TotalUpdatePackets);
            // Progress events may trail the success event, so their count of 10 is waited for.
            // Interlocked keeps the count right across threads.
            SimulatedReader.Wait(() => progress == 10);
            // After the update, the reader no longer counts as alive.
            Assert.False(Reader.IsAlive);
        }

        [Fact]
        public void R15_FirmwareUpdate_ThatCouldNotStart_CanBeTriedAgain()
        {
            byte[] image = { 1, 2, 3, 4 };
            // With the port closed, the update cannot start and reports updateFailed.
            sim.Port.Close();
            Step(done => { Reader.updateFailed += (s, e) => done(); Reader.UpdateFirmware(image); });

            sim.Port.Open();
            // Once the port is reopened, the same reader accepts a second attempt and completes
            // it.
            Step(done => { Reader.updateSuccessful += (s, e) => done(); Reader.UpdateFirmware(image); });
        }

        [Fact]
        public void R16_HfField_Power_Antennas_IsoMode_Standby()
        {
            Step(done => { Reader.changeHfFieldStatusSuccessful += (s, e) => done(); Reader.ChangeHfFieldStatus(false); });
            // Switching the field off sets HfFieldStatus to 0 at once, and reading it back agrees.
            Assert.Equal(0, Reader.HfFieldStatus);
            Step(done => { Reader.hfFieldStatusUpdateSuccessful += (s, e) => done(); Reader.UpdateHfFieldStatus(); });
            Assert.Equal(0, Reader.HfFieldStatus);

            Step(done => { Reader.setHfPowerSuccessful += (s, e) => done(); Reader.SetHfPower(12); });
            Step(done => { Reader.activateAntennaSuccessful += (s, e) => done(); Reader.ActivateAntenna(2); });
            Step(done => { Reader.updateAntennaCountSuccessful += (s, e) => done(); Reader.UpdateAntennaeCount(); });
            // The simulator reports 4 antennas.
            Assert.Equal(4, Reader.AntennaeCount);

            Step(done => { Reader.setIsoModesSuccessful += (s, e) => done(); Reader.SelectIso(true, false, true); });
            // The three flags come back in the order given.
            Assert.Equal(new[] { true, false, true }, Reader.IsoModes);
            Step(done => { Reader.updateIsoModesSuccessful += (s, e) => done(); Reader.UpdateIsoModes(); });
            Assert.Equal(new[] { true, false, true }, Reader.IsoModes);

            Step(done => { Reader.trfStandbySuccessful += (s, e) => done(); Reader.TrfStandby(); });
            Step(done => { Reader.trfWakeUpSuccessful += (s, e) => done(); Reader.WakeUpTrf(); });
        }

        [Fact]
        public void R17_Sound()
        {
            Step(done => { Reader.playSoundSuccessful += (s, e) => done(); Reader.PlaySound(200); });
        }

        [Fact]
        public void R18_Signing_Challenge_Lock_Ndef_Iso14443A_EmvCo()
        {
            string answer = null;
            Step(done => { Reader.verifyTransponderFailed += (s, e) => { answer = e.Msg; done(); }; Reader.VerifyTransponder(); });
            // An unsigned tag fails verification with the text "not signed".
            Assert.Equal("not signed", answer);
            Step(done => { Reader.setSigningKeySuccessful += (s, e) => done(); Reader.SetSigningKey("00112233"); });
            Step(done => { Reader.signTransponderSuccessful += (s, e) => { answer = e.Msg; done(); }; Reader.SignTransponder(); });
            // Signing answers with the UID of Tag1.
            Assert.Equal(SimulatedReader.Tag1, answer);
            // With the key set and the tag signed, verification now succeeds.
            Step(done => { Reader.verifyTransponderSuccessful += (s, e) => done(); Reader.VerifyTransponder(); });

            Step(done => { Reader.getChallengeSuccessful += (s, e) => { answer = e.Msg; done(); }; Reader.GetChallenge(); });
            // The challenge comes back as 32 characters.
            Assert.Equal(32, answer.Length);

            Step(done => { Reader.lockTransponderBlockSuccessful += (s, e) => done(); Reader.LockTransponderBlock(SimulatedReader.Tag2, 1); });
            Step(done => { Reader.getTransponderLockStateSuccessful += (s, e) => { answer = e.State.ToString(); done(); }; Reader.GetTransponderLockState(SimulatedReader.Tag2); });
            // Block 1 of Tag2 now reads as locked, state 1.
            Assert.Equal("1", answer);
            // With 4-byte blocks, address 4 is the first byte of block 1, so writing LOCK there
            // must fail.
            Step(done => { Reader.writeSelectedTagMemoryFailed += (s, e) => done(); Reader.WriteTagMemory(SimulatedReader.Tag2, 4, "LOCK"); });

            Step(done => { Reader.WriteNdefSuccessful += (s, e) => done(); Reader.WriteNdef(SimulatedReader.Tag1, RfidReader.NdefType.MIME, "hello", "text/plain"); });
            Step(done => { Reader.readSelectedTagMemorySuccessful += (s, e) => { answer = e.MemoryString; done(); }; Reader.ReadTagMemory(SimulatedReader.Tag1, 2, 21); });
            // Reading 21 bytes from address 2 returns the record text: 5 for MIME:, 10 for
            // text/plain, 1 for the newline and 5 for hello.
            Assert.Equal("MIME:text/plain\nhello", answer);

            byte[] response = null;
            Step(done => { Reader.selectIso14443ASuccessful += (s, e) => done(); Reader.SelectISO14443A(); });
            Step(done => { Reader.transceiveIso14443ASuccessful += (s, e) => { response = e.Msg; done(); }; Reader.TransceiveISO14443A(new byte[] { 1, 2, 3 }); });
            // The simulator answers with the sent bytes reversed and 90 00 appended.
            Assert.Equal(new byte[] { 3, 2, 1, 0x90, 0x00 }, response);

            Step(done => { Reader.emvCoTestSuccessful += (s, e) => done(); Reader.StartEMVcoTest(); });
        }

        [Fact]
        public void R19_HoldTagAndDemoMode()
        {
            // Runs an inventory first, so the reader holds both tags before hold-tag mode.
            Step(done => { Reader.inventoryScanComplete += (s, e) => done(); Reader.InventoryScan(true); });
            ConcurrentQueue<TagChangedEventArgs> changes = new ConcurrentQueue<TagChangedEventArgs>();
            Reader.tagChanged += (s, e) => changes.Enqueue(e);

            Reader.StartHoldTagMode();
            // Hold-tag mode empties the visible list but keeps the 2 tags counted, and reports
            // both as removed.
            Assert.Empty(Reader.GetTagList());
            Assert.Equal(2, Reader.TagCount);
            SimulatedReader.Wait(() => changes.Count(c => c.Action == TagListAction.TagRemoved) == 2);

            Reader.StartDemo();
            // Demo mode shows both tags again and reports them as added.
            Assert.Equal(2, Reader.GetTagList().Count);
            SimulatedReader.Wait(() => changes.Count(c => c.Action == TagListAction.TagAdded) == 2);

            Reader.StopHoldTagMode();
            // Stopping hold-tag mode leaves no tags counted.
            Assert.Equal(0, Reader.TagCount);
        }
    }
}
