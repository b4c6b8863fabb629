/*
 * Each test gets its own temporary folder holding a services list and a state file. The
 * constructor points the SERVICES variable at the list, starts the low-level service process under
 * mono with the state file as an argument, and waits for its first output line. The test then
 * rewrites the state file to change what the service reports, and waits for NetworkManager to
 * catch up. Dispose kills the process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ReaderManagement;
using Xunit;

namespace NetworkTests
{
    // Network readers through the low-level service: NetworkManager's own WCF client (its endpoint
    // in App.config) against stubs/LowLevelService, with stubs/System.ServiceProcess listing the
    // service from the SERVICES file.
    public class NetworkReaderTests : IDisposable
    {
        /// <summary>
        /// Tag line without its memory; each state written below appends the memory as hex bytes
        /// after dataspace=.
        /// </summary>
        const string Tag = "TAG1 uid=E004015000000011;rrident=RR1;antenna=2;rssi=5;blocksize=4;dataspace=";
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "btr-net-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly Process service;

        /// <summary>
        /// Walks up from the test binaries until it reaches the folder holding the solution file,
        /// so the service's build path can be formed from the repository root.
        /// </summary>
        static string Root()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "BTRUpdater.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Polls up to 200 times, 50 ms apart (about 10 s), then asserts once more so a condition
        /// that is still false fails the test.
        /// </summary>
        static void Wait(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        string State => Path.Combine(folder, "state.txt");
        string Services => Path.Combine(folder, "services.txt");

        public NetworkReaderTests()
        {
            File.WriteAllText(Services, "Spooler;Running\nfpOpenConnector-service;Running\n");
            Environment.SetEnvironmentVariable("SERVICES", Services);
            File.WriteAllText(State, "M_FPOPENCONNECTOR maxreader=4\nRR1 ip=reader-1\n" + Tag + "41 42 43 44\n");
            service = Process.Start(new ProcessStartInfo("mono", $"{Root()}/stubs/LowLevelService/bin/Debug/net48/LowLevelService.exe 47811 {State}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the service prints its first line, so the test does not talk to it
            // before that.
            service.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            service.Kill();
        }

        [Fact]
        public void R25_NetworkReadersAndTags_FromTheServicesNotices()
        {
            Manager manager = new Manager(null, false, false, false);
            NetworkManager network = manager.Network;
            Assert.Same(manager, network.MyManager);
            ConcurrentQueue<NetworkTagChangedEventArgs> changes = new ConcurrentQueue<NetworkTagChangedEventArgs>();
            network.tagChanged += (s, e) => changes.Enqueue(e);

            network.StartWcfCommunication();

            Assert.True(network.WcfServiceIsInstalled);
            Wait(() => network.GetReader("RR1") != null && network.TagList.Count == 1 && network.FpOpenConnector.ContainsKey("maxreader"));
            RfidTag tag = network.GetReader("RR1").GetTagList().Single();
            // Memory bytes 41 42 43 44 read back as the ASCII text ABCD.
            Assert.Equal(("E004015000000011", "ABCD", 2, 4), (tag.Uid, tag.MemString, tag.AntennaList[0].AntennaNumber, (int)tag.AntennaList[0].RssiValue1));

            // memory that does not fill its last block is kept
            File.WriteAllText(State, "M_FPOPENCONNECTOR maxreader=4\nRR1 ip=reader-1\n" + Tag + "57 58 59 5A 5B\n");
            // Five bytes with a block size of 4 fill one block and one byte of the next, and all
            // five come back as WXYZ[.
            Wait(() => changes.Any(c => c.Action == TagListAction.TagUpdated && c.Tag.MemString == "WXYZ["));

            // Dropping the RR1 line should remove the reader and its tag, which is reported as
            // TagRemoved for RR1.
            File.WriteAllText(State, "M_FPOPENCONNECTOR maxreader=4\n");
            Wait(() => network.GetReader("RR1") == null && network.TagList.Count == 0);
            Assert.Contains(changes, c => c.Action == TagListAction.TagRemoved && c.RRIdent == "RR1");

            network.AddNetworkDeviceV2("192.0.2.10", "private", "public");
            Wait(() => network.GetReader("RR1") != null);
            network.AddNetworkDeviceV3("192.0.2.11", "user", "auth", "crypt");
            Wait(() => network.GetReader("RR2") != null);

            // the service stops: the lists are emptied; it runs again: the manager subscribes again
            network.StopNetworkService();
            Wait(() => network.NetworkReader.Count == 0);
            network.StartNetworkService();
            Wait(() => network.NetworkReader.Count == 2);
        }
    }
}
