/*
 * Exercises the serial-port reader classes against simulator processes, each talking over one end
 * of a pseudo-terminal pair while the code under test opens the other end. SimulatedDevice writes
 * the starting state lines to a file beside the pty and then starts the simulator with the device
 * kind, the far pty end and that file's path. Tests drive a reader, then rewrite or append to the
 * state file to steer the simulator, or read it back to check which commands reached the device.
 * Request/reply steps go through Step, and each lambda attaches its completion handler before it
 * sends, so a quick reply cannot fire before anyone is listening.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ReaderManagement;
using ReaderManagement.Devices.DRV8811EVM;
using Xunit;

namespace Tests
{
    // One of the serial device stand-ins from stubs/SerialDevices on a pty pair.
    public sealed class SimulatedDevice : IDisposable
    {
        /// <summary>
        /// Pty.Port is the end the code under test opens; Pty.Other is the end handed to the
        /// simulator.
        /// </summary>
        public readonly PtyPair Pty = new PtyPair();
        public readonly string State;
        readonly Process simulator;

        public SimulatedDevice(string kind, params string[] state)
        {
            // The state file sits in the same folder as Pty.Port, and tests later find files such
            // as ftdi.txt and MotorConfig.xml through that same folder.
            State = Path.Combine(Path.GetDirectoryName(Pty.Port), "state.txt");
            // The file is written before the simulator starts, so its first reading already sees
            // the requested values.
            File.WriteAllLines(State, state);
            simulator = Hosts.StartStub("SerialDevices", $"{kind} \"{Pty.Other}\" \"{State}\"", "ready");
        }

        /// <summary>
        /// The process is killed and waited for before the pty pair is disposed, so the pair is
        /// only closed after the simulator has exited.
        /// </summary>
        public void Dispose()
        {
            simulator.Kill();
            simulator.WaitForExit();
            Pty.Dispose();
        }
    }

    public class SerialDeviceTests
    {
        /// <summary>
        /// A plain SynchronizationContext posts callbacks to the thread pool, so reader events
        /// arrive on pool threads; this is why the tests collect them in concurrent collections.
        /// </summary>
        static readonly SynchronizationContext context = new SynchronizationContext();

        static void Step(Action<Action> subscribeAndSend) => SimulatedReader.Step(subscribeAndSend);

        [Fact]
        public void R20_LfReader_PollsTheSensor_HumidityAndTemperature()
        {
            using SimulatedDevice device = new SimulatedDevice("lf", "temperature=21.5", "humidity=45");
            RfidReaderTI_LF_MDR2 reader = new RfidReaderTI_LF_MDR2(device.Pty.Port, new byte[8], context);
            BlockingCollection<SensorDataReceivedEventArgs> readings = new BlockingCollection<SensorDataReceivedEventArgs>();
            // Every poll result is queued, so the test can wait for readings without racing the
            // reader's thread.
            reader.SensorDataReceived += (s, e) => readings.Add(e);

            // The first poll must arrive within 10 s; Assert.Equal's last argument compares to 2
            // decimal places.
            Assert.True(readings.TryTake(out SensorDataReceivedEventArgs first, 10000));
            Assert.Equal(21.5, first.Temp, 2);
            Assert.Equal(45, first.Hum, 2);

            File.WriteAllLines(device.State, new[] { "temperature=30", "humidity=60" });
            // Readings taken before the simulator saw the new file may still be queued with the
            // old values, so Wait keeps draining until one shows 30 and 60.
            SimulatedReader.Wait(() => readings.TryTake(out SensorDataReceivedEventArgs next, 2000) && Math.Abs(next.Temp - 30) < 0.01 && Math.Abs(next.Hum - 60) < 0.01);
            reader.CloseSerialPort();
        }

        [Fact]
        public void R20_LfScan_WithoutComPorts_Completes()
        {
            Manager manager = new Manager(null, false, false, false);
            LFManager lf = manager.LF;
            Assert.Same(manager, lf.MyManager);
            ManualResetEventSlim completed = new ManualResetEventSlim();
            lf.scanCompleted += (s, e) => completed.Set();

            // A second ScanOnce that also returns true shows that finishing a scan clears the
            // active flag again.
            Assert.True(lf.ScanOnce());

            Assert.True(completed.Wait(5000));
            // scanCompleted can fire before portScanIsActive is cleared, so the test waits for the
            // flag rather than assuming they change together.
            SimulatedReader.Wait(() => !lf.portScanIsActive);
            Assert.True(lf.ScanOnce());
        }

        [Fact]
        public void R22_ScemtecReader_Power_Antenna_Inventory_HoldTagMode()
        {
            using SimulatedDevice device = new SimulatedDevice("scemtec", "serial=ABCDEFGH", "tag=E004015000000011,1", "tag=E004015000000022,2");
            Manager manager = new Manager(null, false, false, false);
            ScemtecReader reader = null;
            // The reader object is only available through the list-changed event, so it is
            // captured here.
            manager.scemtecReaderListChanged += (s, e) => reader = e.Reader;
            SerialPort port = new SerialPort(device.Pty.Port, 9600);
            port.Open();
            manager.AddScemtecReader(port, "Scemtec reader", "ABCDEFGH");
            // The test waits until the event has delivered the reader and the reader reports power
            // step 3.
            SimulatedReader.Wait(() => reader != null && reader.RfPowerStep == 3);

            Step(done => { reader.setRfPowerSuccessful += (s, e) => done(); reader.SendSetRfPowerRequest(2); });
            Assert.Equal(2, reader.RfPowerStep);
            Step(done => { reader.setAntennaSuccessful += (s, e) => done(); reader.SendSetAntennaMuxRequest(2); });
            Assert.Equal(2, reader.SelectedAntenna);

            ConcurrentQueue<TagChangedEventArgs> changes = new ConcurrentQueue<TagChangedEventArgs>();
            reader.tagChanged += (s, e) => changes.Enqueue(e);
            Step(done => { reader.getInventorySuccessful += (s, e) => done(); reader.SendCreateGetInventoryRequest(); });
            SimulatedReader.Wait(() => changes.Count == 1);
            // With antenna 2 selected, only the tag the state file lists on antenna 2 is expected
            // to appear, as the single change.
            Assert.Equal(("E004015000000022", 2), (changes.First().Tag.Uid, changes.First().Tag.AntennaList[0].AntennaNumber));

            reader.StartHoldTagMode();
            // Hold-tag mode must first report the tag as removed; StartDemo then brings it back as
            // an added change.
            SimulatedReader.Wait(() => changes.Count == 2 && changes.Last().Action == TagListAction.TagRemoved);
            reader.StartDemo();
            SimulatedReader.Wait(() => changes.Count == 3 && changes.Last().Action == TagListAction.TagAdded);
            reader.StopHoldTagMode();

            // After busy=1 is appended, the next request gets a failure; SelectedAntenna staying
            // at 2 shows that a failed switch leaves the selection unchanged.
            File.AppendAllLines(device.State, new[] { "busy=1" });
            Step(done => { reader.setAntennaFailed += (s, e) => done(); reader.SendSetAntennaMuxRequest(1); });
            Assert.Equal(2, reader.SelectedAntenna);
            manager.RemoveScemtecReader(null);
        }

        [Fact]
        public void R23_SelretecReader_AddedAndRemovedWithItsPort()
        {
            using PtyPair pty = new PtyPair();
            Manager manager = new Manager(null, false, false, false);
            BlockingCollection<SelretecReaderListChangedEventArgs> changes = new BlockingCollection<SelretecReaderListChangedEventArgs>();
            manager.selretecReaderListChanged += (s, e) => changes.Add(e);
            // No simulator runs here; a bare pty is enough because only adding and removing the
            // reader are checked.
            SerialPort port = new SerialPort(pty.Port);
            port.Open();

            manager.AddSelretecReader(port, "Power reader");
            Assert.True(changes.TryTake(out SelretecReaderListChangedEventArgs added, 5000));
            Assert.Equal((ReaderListAction.ReaderAdded, pty.Port, "Power reader"), (added.Action, added.Reader.PortName, added.Reader.ReaderType));

            // Removing by port name must raise ReaderRemoved and close the SerialPort that was
            // handed in.
            manager.RemoveSelretecReader(pty.Port);
            Assert.True(changes.TryTake(out SelretecReaderListChangedEventArgs removed, 5000));
            Assert.Equal(ReaderListAction.ReaderRemoved, removed.Action);
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void R24_Drv8811_FoundThroughFtdi_ConfiguredFromFile_MotorCommands()
        {
            using SimulatedDevice device = new SimulatedDevice("drv8811");
            string folder = Path.GetDirectoryName(device.Pty.Port);
            // Each line lists a description, a serial number and a port; the assertion on PortName
            // expects the board to be found through the second entry, not the first.
            File.WriteAllText(Path.Combine(folder, "ftdi.txt"), "USB Serial;FT123;/dev/null\nStepper motor control;KTS0042;" + device.Pty.Port + "\n");
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", Path.Combine(folder, "ftdi.txt"));
            File.WriteAllText(Path.Combine(folder, "MotorConfig.xml"), "<DRV8811Config MotorState=\"Enabled\" MotorDirection=\"Reverse\" MotorSteps=\"1/4\" CurrentVref=\"1.0\" PulsesPerSecond=\"500\" MoveStepCount=\"200\" />");

            // the file's dotted decimal is read the same under a culture with a decimal comma
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The culture is switched only around CreateDRV8811, which is where the XML settings
            // are read.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            DRV8811 board = DRV8811.CreateDRV8811(context, folder, true);
            CultureInfo.CurrentCulture = culture;

            Assert.Equal(device.Pty.Port, board.PortName);
            Assert.Equal((MotorStates.Enabled, MotorDirections.Reverse, MotorSteps.Quarter, 500, 200), (board.MotorState, board.MotorDirection, board.MotorStep, board.PulsePerSecond, board.MoveStepCount));
            // The test waits until the simulator has recorded the Vref and control values pushed
            // from the configuration file.
            SimulatedReader.Wait(() => File.ReadAllText(device.State).Contains("vref=1.00") && File.ReadAllText(device.State).Contains("controls=52"));
            // On .NET's Unix SerialPort the first replies on a new port can reach DataReceived later
            // than the board's 100 ms answer window; let them go before the commands start.
            Thread.Sleep(500);

            // NaN is passed as the first argument unchanged; each Step only completes on an event
            // that reports Success.
            Step(done => { board.motorDirectionChanged += (s, e) => { if (e.Success) done(); }; board.SetMotorDirection(double.NaN, MotorDirections.Forward); });
            Step(done => { board.currentVRefChanged += (s, e) => { if (e.Success) done(); }; board.SetCurrentVRef(2.0); });
            Step(done => { board.moveSteps += (s, e) => { if (e.Success) done(); }; board.StartMoveSteps(); });
            Step(done => { board.pulseStep += (s, e) => { if (e.Success) done(); }; board.StartPulseStep(); });
            Step(done => { board.stepsStarted += (s, e) => { if (e.Success) done(); }; board.StartSteps(); });
            Assert.True(board.IsRunning);
            // PulsePerSecond is changed before UpdateSteps so that the running board is sent the
            // new rate.
            Step(done => { board.stepsUpdated += (s, e) => { if (e.Success) done(); }; board.PulsePerSecond = 800; board.UpdateSteps(); });
            Step(done => { board.stepsStoped += (s, e) => { if (e.Success) done(); }; board.StopSteps(); });
            // a reply with a stray byte in front is not taken, and spoils none of the later ones
            File.AppendAllLines(device.State, new[] { "noise=1" });
            // This call is not awaited; its reply carries the stray byte, and the sleep lets it
            // pass before the next request.
            board.StartMoveSteps();
            Thread.Sleep(300);
            Step(done => { board.moveSteps += (s, e) => { if (e.Success) done(); }; board.StartMoveSteps(); });
            string state = File.ReadAllText(device.State);
            Assert.Contains("vref=2.00", state);
            // The state file must show the final Vref of 2.0, the accumulated move count and a
            // stopped motor.
            Assert.Contains("moved=601", state);
            Assert.Contains("running=False", state);

            // SetConfigFromFile returns a nullable error, so .Value is compared with FileNotFound.
            Assert.Equal(DRV8811.BackupErrors.FileNotFound, board.SetConfigFromFile(Path.Combine(folder, "missing.xml")).Value);
            board.CloseSerialPort();
        }
    }
}
