using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BTRUpdater.Localization;
using BTRUpdater.Models;
using BTRUpdater.Models.Log;
using BTRUpdater.MVVM;
using BTRUpdater.ViewModels;
using GarriRio.Interfaces;
using GarriRio.Models;
using GarriRio.Models.Devices;
using ReaderManagement;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonoTests
{
    /// <summary>
    /// The static constructor runs on the first use of Wait, so the pool's minimum is raised before
    /// any test waits through For.
    /// </summary>
    static class Wait
    {
        // The tests block pool threads while they wait; the program's events run on pool threads.
        static Wait() => ThreadPool.SetMinThreads(64, 64);

        /// <summary>
        /// Polls every 50 ms at most timeout / 50 times (20000 gives 400 polls, about 20 s), then
        /// checks once more inside Assert.True, so a condition that turns true on the last poll
        /// still passes and one that never does fails the test.
        /// </summary>
        public static void For(Func<bool> condition, int timeout = 20000)
        {
            for (int i = 0; i < timeout / 50 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }
    }

    // A reader that needs no port, for the view model rules.
    class ReaderDouble : IComDeviceBTR
    {
        /// <summary>
        /// Never busy, always on COM9, reports failed device information with empty strings, and
        /// finishes every reboot at once with success.
        /// </summary>
        public bool IsBusy => false;
        public string PortName => "COM9";
        public Task<Tuple<bool, string, string, string, string>> GetDeviceInformationAsync() => Task.FromResult(Tuple.Create(false, "", "", "", ""));
        public Task<bool> RebootDeviceAsync(int timeout) => Task.FromResult(true);
    }

    // The port scan under Mono: the reader simulator on a pty that Mono's port list shows as
    // /dev/ttyUSBCOM7, with COM7 linked to the same pty in the working folder. (DeviceManagerModel
    // cannot be built under Mono: every log line makes a LocalizationData, whose weak event manager
    // calls WeakEventManager.GetCurrentManager, which Mono's WindowsBase does not implement.)
    public class PortScanTests : IDisposable
    {
        public static readonly string Root = FindRoot();
        readonly Process socat, simulator;

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "BTRUpdater.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Each test in this class gets its own simulator on COM7 whose state holds one tag.
        /// </summary>
        public PortScanTests()
        {
            (socat, simulator) = Start("COM7", "ReaderSimulator", "", "tag=E004015000000001,8,4,TAG");
        }

        // A stand-in on a pty that the port scan finds under the name given.
        public static (Process, Process) Start(string com, string stub, string mode, string state)
        {
            string folder = Path.Combine(Path.GetTempPath(), "btr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "state.txt"), state + "\n");
            Process socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/port pty,raw,echo=0,link={folder}/device");
            Wait.For(() => File.Exists(Path.Combine(folder, "device")), 5000);
            Process simulator = Process.Start(new ProcessStartInfo("dotnet", $"{Root}/stubs/{stub}/bin/Debug/net10.0/{stub}.dll {mode}{folder}/device {folder}/state.txt") { UseShellExecute = false, RedirectStandardOutput = true });
            simulator.StandardOutput.ReadLine();
            // Both links point at the resolved pty path, not at the folder's link.
            Process readlink = Process.Start(new ProcessStartInfo("readlink", $"-f {folder}/port") { UseShellExecute = false, RedirectStandardOutput = true });
            string pty = readlink.StandardOutput.ReadLine();
            Link("/dev/ttyUSB" + com, pty);
            Link(com, pty);
            return (socat, simulator);
        }

        public static void Link(string link, string target)
        {
            // Any old link of that name is removed first, since ln -s does not replace an existing
            // file.
            File.Delete(link);
            Process.Start("ln", $"-s {target} {link}").WaitForExit();
        }

        public void Dispose()
        {
            // Removes the COM7 links before killing the processes, so the next test's links start
            // from nothing.
            File.Delete("/dev/ttyUSBCOM7");
            File.Delete("COM7");
            simulator.Kill();
            socat.Kill();
        }

        [Fact]
        public void R20_LfScanFindsTheLfReadersOnCOM8AndCOM9()
        {
            (Process socat, Process simulator) = Start("COM8", "SerialDevices", "lf ", "temperature=20\nhumidity=30");
            (Process socat2, Process simulator2) = Start("COM9", "SerialDevices", "lf ", "temperature=20\nhumidity=30");
            try
            {
                LFManager lf = new Manager(null, false, false, false).LF;
                ScanCompletedEventArgs completed = null;
                lf.scanCompleted += (s, e) => completed = e;

                Assert.True(lf.ScanOnce());

                // ScanOnce returns before the scan ends; scanCompleted is waited for before the
                // readers are checked.
                Wait.For(() => completed != null);
                // two readers of one model are both kept
                Assert.NotNull(lf.GetReader("COM8"));
                Assert.NotNull(lf.GetReader("COM9"));
                Assert.Equal(2, completed.ReaderCount);
                lf.RemoveReader(null);
            }
            finally
            {
                // Runs even when an assertion fails, so no COM8 or COM9 link or process is left
                // for later tests.
                foreach (string com in new[] { "COM8", "COM9" })
                {
                    File.Delete("/dev/ttyUSB" + com);
                    File.Delete(com);
                }
                simulator.Kill();
                socat.Kill();
                simulator2.Kill();
                socat2.Kill();
            }
        }

        [Fact]
        public void R1_B2_ScanFindsTheReaderOnCOM7_AndTheHidReader()
        {
            Manager manager = new Manager(Path.Combine(Path.GetTempPath(), "btr-" + Guid.NewGuid().ToString("N")));
            List<HIDReader> hidReaders = null;
            List<string> added = new List<string>();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            // The handlers are attached before ScanOnce so no event of this scan is missed.
            manager.newHIDReaderList += (s, e) => hidReaders = e.ReaderList;
            manager.readerListChanged += (s, e) => added.Add(e.portName);
            manager.scanCompleted += (s, e) => completed.Set();

            Assert.True(manager.ScanOnce());

            Assert.True(completed.Wait(20000));
            // COM7's readerListChanged is waited for on its own after scanCompleted rather than
            // taken as already raised.
            Wait.For(() => added.Contains("COM7"));
            Assert.Equal("RFID HF OEM Module", manager.GetReader("COM7").ReaderType);
            Assert.Single(hidReaders);
            manager.RemoveReader(null);
        }
    }

    // The program as the main window's view model starts it: the scan finds the reader simulator
    // as COM5, and DeviceManagerModel and the device list follow it.
    // The update server from stubs/ serves Server's files and keeps the reports in Server/reports.txt.
    public sealed class ProgramFixture : IDisposable
    {
        public readonly string Drives = Path.Combine(Path.GetTempPath(), "btr-drives-" + Guid.NewGuid().ToString("N"));
        public readonly string Server = Path.Combine(Path.GetTempPath(), "btr-server-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly ShellViewModel Shell;
        readonly Process socat, simulator, server;

        public ProgramFixture()
        {
            WeakEvents.Install();
            SerialEvents.Install();
            (socat, simulator) = PortScanTests.Start("COM5", "ReaderSimulator", "", "serial=20261214\nfirmware=1.0\nbuild=12\ndate=Dec 14 2026\ntag=E004015000000001,8,4,TAG");
            // The drive list starts empty, and the variable is set for the whole process so every
            // WMI searcher and watcher of the program reads this file.
            File.WriteAllText(Drives, "");
            Environment.SetEnvironmentVariable("WMI_DRIVES", Drives);
            Directory.CreateDirectory(Server);
            // A free port is found by binding port 0 and releasing it before the server is started
            // on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            server = Process.Start(new ProcessStartInfo("dotnet", $"{PortScanTests.Root}/stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll {new Uri(Url).Port} {Server} {Server}/reports.txt") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so it is listening before the program
            // asks it for anything.
            server.StandardOutput.ReadLine();
            LocalizationManager.Instance.LocalizationProvider = new ResxLocalizationProvider("BTRUpdater.Resources.Localization.StringResources", typeof(LogModel).Assembly);
            UpdateManagerModel.InitializeInstance("customer", Directory.CreateDirectory(Server + "-downloads").FullName, Url + "index.json", 10000, Url + "report", true);
            // With a plain SynchronizationContext, work the view model posts runs on pool threads
            // instead of needing a UI thread.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            Shell = new ShellViewModel();
        }

        // Scans until the simulated reader is in the device list.
        public DeviceViewModel Device()
        {
            // Up to three searches, each started only after the previous one has ended, with 200
            // ms afterwards for the device list to follow; it stops as soon as a device is listed,
            // and exactly one is then required.
            for (int i = 0; i < 3 && Shell.Devices.Count == 0; i++)
            {
                Wait.For(() => !Shell.IsSearching);
                Shell.SearchDevicesCommand.Execute(null);
                Wait.For(() => !Shell.IsSearching);
                Thread.Sleep(200);
            }
            Assert.Single(Shell.Devices);
            return Shell.Devices[0];
        }

        public void Dispose()
        {
            DeviceManagerModel.Instance.RemoveDevice();
            File.Delete("/dev/ttyUSBCOM5");
            File.Delete("COM5");
            simulator.Kill();
            socat.Kill();
            server.Kill();
        }
    }

    /// <summary>
    /// xUnit builds one ProgramFixture for all classes in the "program" collection, before the
    /// first of their tests, and disposes it after the last.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    [Collection("program")]
    public class DeviceListTests
    {
        readonly ProgramFixture program;

        public DeviceListTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void B2_B3_SearchReaders_TheSimulatedReaderEntersTheDeviceList()
        {
            DeviceViewModel device = program.Device();

            Assert.Equal("COM5", device.PortName);
            Assert.Equal("COM5", DeviceManagerModel.Instance.Devices["COM5"].Device.PortName);
            Assert.Equal(DeviceDisplayStates.DeviceInfoUnknown, device.DisplayState);
            Assert.Contains(LogModel.Instance.Messages, m => m.Message.EndsWith("[COM5] Gerät gefunden"));
        }

        [Fact]
        public void B9_RemoveADevice_AndRemoveAll()
        {
            DeviceViewModel device = program.Device();
            UpdateDeviceModelBase model = DeviceManagerModel.Instance.Devices["COM5"];
            program.Shell.SelectedDevice = device;

            program.Shell.RemoveSelectedDeviceCommand.Execute(null);

            Wait.For(() => program.Shell.Devices.Count == 0);
            Assert.Empty(DeviceManagerModel.Instance.Devices);
            // Once removed, the view model no longer follows its old model: raising DeviceInfo
            // with a new serial number leaves it null.
            model.SerialNumber = "4711";
            model.NotifyPropertyChanged("DeviceInfo");
            Assert.Null(device.SerialNumber);

            // The device is scanned back in so that removing all devices has one to remove.
            program.Device();
            program.Shell.RemoveAllDevicesCommand.Execute(null);
            Wait.For(() => program.Shell.Devices.Count == 0);
        }

        [Fact]
        public void B10_ADeviceIsRemovedWhenItsDriveDisappears()
        {
            program.Device();
            // The 300 ms pause lets the drive watcher, which compares the list every 100 ms, see
            // /media/reader before it leaves the file; only a name it has seen and that then
            // disappears raises the removal event.
            DeviceManagerModel.Instance.Devices["COM5"].DriveLetter = "/media/reader";
            File.WriteAllText(program.Drives, "4711;/media/other\n0815;/media/reader\n");
            Thread.Sleep(300);

            File.WriteAllText(program.Drives, "4711;/media/other\n");

            Wait.For(() => program.Shell.Devices.Count == 0);
        }
    }

    // The program's device chain: DeviceViewModel, BTRUpdateDeviceModel, BTRDeviceModel and its
    // request wrappers, RfidReader and the reader simulator (its replies through SerialEvents).
    [Collection("program")]
    public class DeviceTests
    {
        readonly ProgramFixture program;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own drive folder; the drive
        /// list maps 20261214, the simulator's serial number, to that folder, which B4 expects as
        /// DriveLetter.
        /// </summary>
        readonly string drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "btr-drive-" + Guid.NewGuid().ToString("N"))).FullName;

        public DeviceTests(ProgramFixture program)
        {
            this.program = program;
            File.WriteAllText(program.Drives, "0815;/media/other\n20261214;" + drive + "\n");
        }

        DeviceViewModel DeviceWithInformation()
        {
            DeviceViewModel device = program.Device();
            device.GetDeviceInformationCommand.Execute(null);
            // ReadyToUpdate is taken as the sign that the device information has been read.
            Wait.For(() => device.DeviceState == DeviceUpdateStates.ReadyToUpdate);
            return device;
        }

        /// <summary>
        /// Matches by the end of the message because each entry starts with a time stamp such as
        /// "[09:08:07] "; the search runs over a copy made by ToList.
        /// </summary>
        static bool Logged(string message) => LogModel.Instance.Messages.ToList().Any(m => m.Message.EndsWith(message));

        [Fact]
        public void B4_GetDeviceInformation_FromTheReaderAndTheDriveFromWmi()
        {
            DeviceViewModel device = DeviceWithInformation();

            Assert.Equal(("20261214", "1.0", "12", "Dec 14 2026", drive), (device.SerialNumber, device.FirmwareVersion, device.FirmwareBuild, device.FirmwareDate, device.DriveLetter));
            Assert.True(Logged("[COM5] Geräteinformationen gelesen"));
        }

        [Fact]
        public async Task B5_B6_B7_B14_InstallCurrentFirmware_AndASelectedOneWithAWrongHash()
        {
            byte[] zip;
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the archive is disposed, and ToArray
                // runs only after that disposal, when the archive has been written in full;
                // update.bat writes its first argument into drive.txt in the folder that argument
                // names.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("update.bat").Open()))
                    writer.Write("echo %1 > \"%1/drive.txt\"\r\n");
                zip = stream.ToArray();
            }
            File.WriteAllBytes(Path.Combine(program.Server, "fw20.zip"), zip);
            // Lower-case hex MD5 of the zip; entry 1.9 points at the same zip with a hash that
            // does not match it, so its download must fail the check.
            string hash = BitConverter.ToString(MD5.Create().ComputeHash(zip)).Replace("-", "").ToLower();
            File.WriteAllText(Path.Combine(program.Server, "index.json"),
                $"[{{\"Version\":\"2.0\",\"FirmwareFilename\":\"fw20.zip\",\"FirmwareHash\":\"{hash}\",\"FirmwareDownload\":\"{program.Url}fw20.zip\",\"Recommended\":\"true\"}}," +
                $"{{\"Version\":\"1.9\",\"FirmwareFilename\":\"fw19.zip\",\"FirmwareHash\":\"0000\",\"FirmwareDownload\":\"{program.Url}fw20.zip\"}}]");
            // The list is fetched before the device information, so the reader's firmware 1.0
            // against the recommended 2.0 gives UpdateAvailable.
            Assert.True((await UpdateManagerModel.Instance.UpdateFirmwareList()).Item1);
            DeviceViewModel device = DeviceWithInformation();
            Assert.Equal(DeviceDisplayStates.UpdateAvailable, device.DisplayState);

            device.ApplyCurrentFirmwareCommand.Execute(null);

            Wait.For(() => Logged("[COM5] Aktualisierung erfolgreich"));
            Assert.Equal(DeviceDisplayStates.UpdateSuccessful, device.DisplayState);
            // drive.txt holding the drive folder shows that update.bat ran with the device's drive
            // as its argument.
            Assert.Equal(drive, File.ReadAllText(Path.Combine(drive, "drive.txt")).Trim());
            Assert.True(Logged("[COM5] Gerät neu gestartet"));
            // The last line of the reports file is the form of this update's report.
            string report = File.ReadAllLines(Path.Combine(program.Server, "reports.txt")).Last();
            Assert.Contains("SerialNumber=20261214", report);
            Assert.Contains("FirmwareVersionNew=2.0", report);
            Assert.Contains("Status=True", report);

            device.SelectedFirmware = device.FirmwareList.Single(f => f.FirmwareVersion == "1.9");
            // The failed download is expected to show as DownloadFailed and to be reported with
            // ErrorType=DownloadFailed; the report is waited for on its own.
            device.ApplySelectedFirmwareCommand.Execute(null);

            Wait.For(() => device.DisplayState == DeviceDisplayStates.DownloadFailed);
            Wait.For(() => File.ReadAllLines(Path.Combine(program.Server, "reports.txt")).Last().Contains("ErrorType=DownloadFailed"));
        }
    }

    public class ViewModelTests
    {
        /// <summary>
        /// xUnit runs this for every test; these tests need no fixture, port or server.
        /// </summary>
        public ViewModelTests()
        {
            WeakEvents.Install();
            LocalizationManager.Instance.LocalizationProvider = new ResxLocalizationProvider("BTRUpdater.Resources.Localization.StringResources", typeof(LogModel).Assembly);
        }

        static DeviceViewModel Device(out BTRUpdateDeviceModel model)
        {
            UpdateManagerModel manager = new UpdateManagerModel("customer", Path.GetTempPath(), "http://127.0.0.1:1/index.json");
            model = new BTRUpdateDeviceModel(new ReaderDouble(), manager);
            return new DeviceViewModel(model);
        }

        /// <summary>
        /// A firmware with version, file name fw.zip and the changelog "fixed &lt;version&gt;", as
        /// B8 reads it back.
        /// </summary>
        static FirmwareInfoModel Firmware(string version) =>
            new FirmwareInfoModel(new FirmwareRequestData { Version = version, FirmwareFilename = "fw.zip", ChangelogText = "fixed " + version }, Path.GetTempPath());

        [Fact]
        public void B12_B13_LogEntries_FillThePortAndFollowTheLanguage()
        {
            // The same entry's Message follows the current language: with [COM3] filled in and the
            // time as [09:08:07], it reads German first, then English after the switch; a key with
            // no text gives !key!. German is set back at the end because
            // LocalizationManager.Instance is shared with later tests.
            LocalizationManager.Instance.CurrentLanguage = new CultureInfo("de");
            LogEntryModel entry = new LogEntryModel(new DateTime(2026, 12, 14, 9, 8, 7), new LocalizationData("LogMsgDeviceFound"), new[] { "[COM3]" });
            Assert.Equal("[09:08:07] [COM3] Gerät gefunden", entry.Message);

            LocalizationManager.Instance.CurrentLanguage = new CultureInfo("en");

            Assert.Equal("[09:08:07] [COM3] Device found", entry.Message);
            Assert.Equal("!LogMsgScanFinishedMissing!", LocalizationManager.Instance.Translate("LogMsgScanFinishedMissing"));
            LocalizationManager.Instance.CurrentLanguage = new CultureInfo("de");
        }

        [Fact]
        public void B8_Changelog()
        {
            ChangelogViewModel changelog = new ChangelogViewModel(Firmware("2.3"));
            Assert.Equal(("Version:", "2.3", "fixed 2.3"), (changelog.VersionLabel.Value, changelog.FirmwareVersion, changelog.Changelog));
        }

        [Fact]
        public void B11_InstallCurrentOrManualMode_DisplayStateRules()
        {
            DeviceViewModel device = Device(out BTRUpdateDeviceModel model);
            // Traced rules: ReadyToUpdate with no current firmware gives NoUpdateAvailable; device
            // 1.0 against current 1.1 gives UpdateAvailable; 1.0 against 1.0 gives DeviceUpToDate;
            // with InstallCurrentFirmwareMode off the state shows as ReadyToUpdate; Updating shows
            // as Updating.
            model.State = DeviceUpdateStates.ReadyToUpdate;
            Assert.Equal(DeviceDisplayStates.NoUpdateAvailable, device.DisplayState);

            device.FirmwareVersionSplit = Tuple.Create<short, short>(1, 0);
            model.CurrentFirmware = Firmware("1.1");
            Assert.Equal(DeviceDisplayStates.UpdateAvailable, device.DisplayState);
            model.CurrentFirmware = Firmware("1.0");
            Assert.Equal(DeviceDisplayStates.DeviceUpToDate, device.DisplayState);

            // The mode is a static flag shared by all tests, so it is set back to true before the
            // test goes on.
            AppStateMachine.InstallCurrentFirmwareMode = false;
            Assert.Equal(DeviceDisplayStates.ReadyToUpdate, device.DisplayState);
            AppStateMachine.InstallCurrentFirmwareMode = true;
            Assert.Equal(DeviceDisplayStates.DeviceUpToDate, device.DisplayState);

            model.State = DeviceUpdateStates.Updating;
            Assert.True(device.IsUpdating);
            Assert.Equal(DeviceDisplayStates.Updating, device.DisplayState);
            device.Dispose();
        }
    }
}
