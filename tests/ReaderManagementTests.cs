/*
 * ManagerTests drive the Manager's reader list: serial readers on pseudo-terminal pairs, the
 * built-in test reader, the reader-types file and unique-reader mode, plus SimulatedReader cases
 * for error replies, bad input and timeouts. Events arrive from other threads, so each test
 * collects them into a thread-safe collection or flag and waits with a timeout. QueuedContext
 * holds posted callbacks until the test runs them, which lets a test decide when posted events are
 * delivered.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using ReaderManagement;
using Xunit;

namespace Tests
{
    // Keeps posted callbacks until Run, as a GUI thread's queue does.
    sealed class QueuedContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> posts = new ConcurrentQueue<(SendOrPostCallback, object)>();
        /// <summary>
        /// Only queues the callback; nothing runs until Run is called.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state) => posts.Enqueue((callback, state));
        /// <summary>
        /// Drains until empty, so callbacks posted while it runs are also run in the same call.
        /// </summary>
        public void Run() { while (posts.TryDequeue(out var post)) post.Item1(post.Item2); }
    }

    public class ManagerTests
    {
        static SerialPort Open(string path)
        {
            SerialPort port = new SerialPort(path, 115200) { Encoding = Encoding.ASCII };
            port.Open();
            return port;
        }

        [Fact]
        public void R2_AddGetRemoveReader_ClosesThePortAndRaisesTheRemoval()
        {
            using PtyPair pty = new PtyPair();
            using FileStream other = new FileStream(pty.Other, FileMode.Open, FileAccess.ReadWrite);
            Manager manager = new Manager(null, false, false, false);
            // TryTake below waits up to 5 s for an event raised from another thread.
            BlockingCollection<ReaderListChangedEventArgs> changes = new BlockingCollection<ReaderListChangedEventArgs>();
            manager.readerListChanged += (s, e) => changes.Add(e);
            SerialPort port = Open(pty.Port);

            manager.AddReader(port, "RFID HF Reader", true, true, false);

            Assert.True(changes.TryTake(out ReaderListChangedEventArgs added, 5000));
            Assert.Equal(ReaderListAction.ReaderAdded, added.action);
            RfidReader reader = manager.GetReader(pty.Port);
            Assert.NotNull(reader);
            Assert.Equal(1, manager.ReaderCount);
            // The first 3 bytes the reader side writes must be ATI; ReadExactly blocks until all
            // three have arrived.
            byte[] buffer = new byte[3];
            other.ReadExactly(buffer);
            Assert.Equal("ATI", Encoding.ASCII.GetString(buffer));

            manager.RemoveReader(pty.Port);

            Assert.True(changes.TryTake(out ReaderListChangedEventArgs removed, 5000));
            Assert.Equal(ReaderListAction.ReaderRemoved, removed.action);
            // Removal must close the port the test opened and mark the reader as no longer alive.
            Assert.False(port.IsOpen);
            Assert.False(reader.IsAlive);
            Assert.Null(manager.GetReader(pty.Port));
        }
    
        [Fact]
        public void R2_TestReader_HoldsGeneratedTagsAndAnswersScanModeItself()
        {
            Manager manager = new Manager(null, false, false, false);
            BlockingCollection<ReaderListChangedEventArgs> changes = new BlockingCollection<ReaderListChangedEventArgs>();
            manager.readerListChanged += (s, e) => changes.Add(e);

            manager.AddTestReader("Test reader", true, true, 2, 1, false);

            Assert.True(changes.TryTake(out ReaderListChangedEventArgs added, 5000));
            // The test reader's port name is taken from the ReaderAdded event, since the test
            // chose none.
            RfidReader reader = manager.GetReader(added.portName);
            Assert.True(reader.IsTestReader);
            Assert.Equal(2, reader.AntennaeCount);
            RfidTag tag = Assert.Single(reader.GetTagList());
            // The single generated tag is seen on both antennas, 1 and 2.
            Assert.Equal(new[] { 1, 2 }, tag.AntennaList.Select(a => a.AntennaNumber).OrderBy(a => a));
            // The test reader answers ChangeScanMode itself and still raises the success event.
            SimulatedReader.Step(done => { reader.changeScanModeSuccessful += (s, e) => done(); reader.ChangeScanMode(false, false, false, false, false, false, false); });
            Assert.Equal(0, reader.ScanModeStatus);

            manager.RemoveReader(added.portName);
            Assert.Equal(0, manager.ReaderCount);
        }

        [Fact]
        public void R2_PostedEvents_WhoseSubscribersLeftBeforeTheyRun_AreSkipped()
        {
            QueuedContext gui = new QueuedContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            // The Manager is built while the queued context is current. The test relies on it
            // posting its events there, so nothing reaches a handler before gui.Run.
            SynchronizationContext.SetSynchronizationContext(gui);
            Manager manager = new Manager(null, false, false, false);
            // Restored at once so that later code on this thread is not affected.
            SynchronizationContext.SetSynchronizationContext(previous);
            string port = null;
            ReaderListChangedEventHandler listed = (s, e) => port = e.portName;
            manager.readerListChanged += listed;
            manager.AddTestReader("Test reader", true, true, 1, 1, false);
            // Delivers the queued ReaderAdded, which is what sets port.
            gui.Run();
            RfidReader reader = manager.GetReader(port);
            TagChangedEventHandler changed = (s, e) => { };
            reader.tagChanged += changed;

            // Hold-tag mode queues tag events in gui. The reader is then removed, and both
            // handlers leave before any of those events run.
            reader.StartHoldTagMode();
            manager.RemoveReader(port);
            reader.tagChanged -= changed;
            manager.readerListChanged -= listed;

            // Runs the stale posts; the test passes if they are skipped without throwing and the
            // list stays empty.
            gui.Run();
            Assert.Equal(0, manager.ReaderCount);
        }

        [Fact]
        public void R1_ReaderTypesFile_DefaultsWrittenCustomTypesReadBadFileRefused_ScanCompletes()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Manager manager = new Manager(folder, false, false, false);
            // With no file in the folder, the defaults are written there and loaded.
            Assert.Contains(manager.GetReaderTypes(), t => t.SearchString == "galnerel");
            Assert.Contains("GALNEREL GmbH - RFID HF OEM Module", File.ReadAllText(manager.ReaderTypesFilePath));

            // Two entries, the second with no Name. Only the named one is loaded, and the missing
            // AllowHfPowerSet comes back false.
            File.WriteAllText(manager.ReaderTypesFilePath, "<ReaderTypes><ReaderType Name=\"Lab\" SearchString=\"LAB READER\" AllowSoundPlay=\"True\" /><ReaderType SearchString=\"no name\" /></ReaderTypes>");
            manager = new Manager(folder, false, false, false);
            ReaderType lab = Assert.Single(manager.GetReaderTypes());
            Assert.Equal(("Lab", "LAB READER", true, false), (lab.Name, lab.SearchString, lab.AllowSoundPlay, lab.AllowHfPowerSet));

            File.WriteAllText(manager.ReaderTypesFilePath, "<ReaderTypes><ReaderType Name=");
            // Truncated XML: the read reports failure by returning false.
            Assert.False(manager.ReadReaderTypesFromFile());

            ManualResetEventSlim completed = new ManualResetEventSlim();
            manager.scanCompleted += (s, e) => completed.Set();
            // ScanOnce must accept the request and raise scanCompleted within 10 s.
            Assert.True(manager.ScanOnce());
            Assert.True(completed.Wait(10000));
        }

        [Fact]
        public void UniqueReaderMode_KeepsTheFirstReaderOnly()
        {
            using PtyPair first = new PtyPair(), second = new PtyPair();
            Manager manager = new Manager(null, true);
            manager.AddReader(Open(first.Port), "RFID HF Reader", false, false, false);
            // Same reader type on a second port; with the second constructor argument true, only
            // the first reader stays.
            manager.AddReader(Open(second.Port), "RFID HF Reader", false, false, false);

            Assert.Equal(1, manager.ReaderCount);
            Assert.Null(manager.GetReader(second.Port));
            manager.RemoveReader(null);
        }

        [Fact]
        public void ErrorReply_RaisesTheFailureAndTheErrorMessage()
        {
            using SimulatedReader sim = new SimulatedReader();
            string error = null;
            sim.Reader.receivedErrorMessage += (s, e) => error = e.Msg;

            // Antenna 9 is refused. The failure event ends the step, and the error text arrives
            // separately through receivedErrorMessage.
            SimulatedReader.Step(done => { sim.Reader.activateAntennaFailed += (s, e) => done(); sim.Reader.ActivateAntenna(9); });

            SimulatedReader.Wait(() => error == "ERROR");
            // Antenna 3 still succeeds, so the reader keeps working after an error.
            SimulatedReader.Step(done => { sim.Reader.activateAntennaSuccessful += (s, e) => done(); sim.Reader.ActivateAntenna(3); });
        }

        [Fact]
        public void MalformedAndUnsolicitedLines_AreDroppedAndTheRequestStillEnds()
        {
            using SimulatedReader sim = new SimulatedReader();
            using FileStream reader = new FileStream(sim.Pty.Other, FileMode.Open, FileAccess.Write);
            bool updated = false;
            sim.Reader.hfFieldStatusUpdateSuccessful += (s, e) => updated = true;
            // The simulator is killed, so only the bytes written below reach the reader.
            sim.Silence();

            SimulatedReader.Step(done => { sim.Reader.inventoryScanComplete += (s, e) => done(); sim.Reader.InventoryScan(true);
                // A non-numeric +RF line, an empty line, a +SCAN line ended by a bare CR, one
                // valid UID line with RSSI 7, and OK to end the inventory.
                reader.Write(Encoding.ASCII.GetBytes("+RF=x\r\n\n+SCAN:-UID=E004015000000009\r+UID=E004015000000001,RSSI=7/2\r\nOK\r\n")); reader.Flush(); });

            // The bad +RF line must not count as an HF field answer, and only the tag ending in
            // 0001 is kept.
            Assert.False(updated);
            Assert.Equal(7, sim.Reader.GetTag("E004015000000001").AntennaList[0].RssiValue1);
            Assert.Equal(1, sim.Reader.TagCount);
        }

        [Fact]
        public void UnansweredRequest_TimesOutAndFails()
        {
            using SimulatedReader sim = new SimulatedReader();
            sim.Silence();

            // Nothing answers, so the reader's own timeout must raise the failure within 30 s.
            SimulatedReader.Step(done => { sim.Reader.getReaderInformationsFailed += (s, e) => done(); sim.Reader.UpdateReaderInformations(); }, 30000);

        }
    }
}
