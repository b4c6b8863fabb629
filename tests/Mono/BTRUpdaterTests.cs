using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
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
    static class Wait
    {
        public static void For(Func<bool> condition, int timeout = 20000)
        {
            for (int i = 0; i < timeout / 50 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }
    }

    // A reader that needs no port, for the view model rules.
    class ReaderDouble : IComDeviceBTR
    {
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
        static readonly string Root = FindRoot();
        readonly Process socat, simulator;

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "BTRUpdater.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public PortScanTests()
        {
            (socat, simulator) = Start("COM7", "ReaderSimulator", "", "tag=E004015000000001,8,4,TAG");
        }

        // A stand-in on a pty that the port scan finds under the name given.
        static (Process, Process) Start(string com, string stub, string mode, string state)
        {
            string folder = Path.Combine(Path.GetTempPath(), "btr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "state.txt"), state + "\n");
            Process socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/port pty,raw,echo=0,link={folder}/device");
            Wait.For(() => File.Exists(Path.Combine(folder, "device")), 5000);
            Process simulator = Process.Start(new ProcessStartInfo("dotnet", $"{Root}/stubs/{stub}/bin/Debug/net10.0/{stub}.dll {mode}{folder}/device {folder}/state.txt") { UseShellExecute = false, RedirectStandardOutput = true });
            simulator.StandardOutput.ReadLine();
            Process readlink = Process.Start(new ProcessStartInfo("readlink", $"-f {folder}/port") { UseShellExecute = false, RedirectStandardOutput = true });
            string pty = readlink.StandardOutput.ReadLine();
            Link("/dev/ttyUSB" + com, pty);
            Link(com, pty);
            return (socat, simulator);
        }

        static void Link(string link, string target)
        {
            File.Delete(link);
            Process.Start("ln", $"-s {target} {link}").WaitForExit();
        }

        public void Dispose()
        {
            File.Delete("/dev/ttyUSBCOM7");
            File.Delete("COM7");
            simulator.Kill();
            socat.Kill();
        }

        [Fact]
        public void R20_LfScanFindsTheLfReaderOnCOM8()
        {
            (Process socat, Process simulator) = Start("COM8", "SerialDevices", "lf ", "temperature=20\nhumidity=30");
            try
            {
                LFManager lf = new Manager(null, false, false, false).LF;
                List<LFReaderListChangedEventArgs> added = new List<LFReaderListChangedEventArgs>();
                lf.LFreaderListChanged += (s, e) => added.Add(e);

                Assert.True(lf.ScanOnce());

                Wait.For(() => added.Count == 1);
                Assert.Equal("COM8", lf.GetReader("COM8").PortName);
                lf.RemoveReader(null);
            }
            finally
            {
                File.Delete("/dev/ttyUSBCOM8");
                File.Delete("COM8");
                simulator.Kill();
                socat.Kill();
            }
        }

        [Fact]
        public void R1_B2_ScanFindsTheReaderOnCOM7_AndTheHidReader()
        {
            Manager manager = new Manager(Path.Combine(Path.GetTempPath(), "btr-" + Guid.NewGuid().ToString("N")));
            List<HIDReader> hidReaders = null;
            List<string> added = new List<string>();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            manager.newHIDReaderList += (s, e) => hidReaders = e.ReaderList;
            manager.readerListChanged += (s, e) => added.Add(e.portName);
            manager.scanCompleted += (s, e) => completed.Set();

            Assert.True(manager.ScanOnce());

            Assert.True(completed.Wait(20000));
            Wait.For(() => added.Count == 1);
            Assert.Equal("COM7", added[0]);
            Assert.Equal("RFID HF OEM Module", manager.GetReader("COM7").ReaderType);
            Assert.Single(hidReaders);
            manager.RemoveReader(null);
        }
    }

    public class ViewModelTests
    {
        static DeviceViewModel Device(out BTRUpdateDeviceModel model)
        {
            UpdateManagerModel manager = new UpdateManagerModel("customer", Path.GetTempPath(), "http://127.0.0.1:1/index.json");
            model = new BTRUpdateDeviceModel(new ReaderDouble(), manager);
            return new DeviceViewModel(model);
        }

        static FirmwareInfoModel Firmware(string version) =>
            new FirmwareInfoModel(new FirmwareRequestData { Version = version, FirmwareFilename = "fw.zip", ChangelogText = "fixed " + version }, Path.GetTempPath());

        [Fact]
        public void B11_InstallCurrentOrManualMode_DisplayStateRules()
        {
            DeviceViewModel device = Device(out BTRUpdateDeviceModel model);
            model.State = DeviceUpdateStates.ReadyToUpdate;
            Assert.Equal(DeviceDisplayStates.NoUpdateAvailable, device.DisplayState);

            device.FirmwareVersionSplit = Tuple.Create<short, short>(1, 0);
            model.CurrentFirmware = Firmware("1.1");
            Assert.Equal(DeviceDisplayStates.UpdateAvailable, device.DisplayState);
            model.CurrentFirmware = Firmware("1.0");
            Assert.Equal(DeviceDisplayStates.DeviceUpToDate, device.DisplayState);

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
