/*
 * Tests the firmware update flow of BTRUpdateDeviceModel using a local update server, a drives
 * file that maps serial numbers to folders, and a reader double. Device builds a zip holding
 * firmware.bin and, optionally, update.bat, then publishes it with its MD5 hash in index.json. It
 * creates a fresh manager and device model, starts reading device information and polls until the
 * model either finds a drive or fails to. Each test then applies an update and checks the returned
 * error, the files written to the drive, the reboot count and the report lines the server
 * received. The class fixture sets WMI_DRIVES and initializes the process-wide UpdateManagerModel
 * instance once for all these tests.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GarriRio.Interfaces;
using GarriRio.Models;
using GarriRio.Models.Devices;
using GarriRio.Models.WMI;
using Xunit;

namespace Tests
{
    // BTRDeviceModel, the program's IComDeviceBTR, needs WPF's WindowsBase and does not load on
    // .NET 10, so these tests hand BTRUpdateDeviceModel this double of a reader.
    class ReaderDouble : IComDeviceBTR
    {
        /// <summary>
        /// The serial number is matched against drives.txt: 4711 maps to this test's drive folder,
        /// while 9999 appears nowhere.
        /// </summary>
        public string Serial = "4711";
        /// <summary>
        /// Counts calls to RebootDeviceAsync; a successful update is expected to reboot exactly
        /// once.
        /// </summary>
        public int Reboots;
        public bool IsBusy => false;
        public string PortName => "COM7";

        /// <summary>
        /// The third item is the installed firmware version, which is why the report must contain
        /// FirmwareVersionOld=1.0.
        /// </summary>
        public Task<Tuple<bool, string, string, string, string>> GetDeviceInformationAsync() =>
            Task.FromResult(Tuple.Create(true, Serial, "1.0", "12", "2026-01-01"));

        public Task<bool> RebootDeviceAsync(int timeout)
        {
            Reboots++;
            return Task.FromResult(true);
        }
    }

    // The update stand-ins: server, WMI drives file and cmd.exe (on PATH through test.sh).
    // ReportModel is one per process, so every report of these tests goes to this server.
    // The server is stopped when these tests end.
    public sealed class UpdateHosts : IDisposable
    {
        public readonly UpdateServer Server = new UpdateServer();

        public UpdateHosts()
        {
            // WMI_DRIVES must be set before any drive lookup runs, because the drives file is
            // located through this variable.
            Environment.SetEnvironmentVariable("WMI_DRIVES", Path.Combine(Server.Folder, "drives.txt"));
            UpdateManagerModel.InitializeInstance("customer", Path.GetTempPath(), Server.Url + "index.json", 5000, Server.Url + "report", true);
        }

        public void Dispose() => Server.Dispose();
    }

    [Collection("update")]
    public class UpdateTests : IDisposable, IClassFixture<UpdateHosts>
    {
        readonly UpdateServer server;
        readonly string drivesFile;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own empty drive
        /// and download folders.
        /// </summary>
        readonly string drive = Directory.CreateTempSubdirectory().FullName;
        readonly string downloads = Directory.CreateTempSubdirectory().FullName;

        public UpdateTests(UpdateHosts hosts)
        {
            server = hosts.Server;
            drivesFile = Path.Combine(server.Folder, "drives.txt");
            // The file is rewritten for each test and deleted in Dispose; the 0815 entry points to
            // a folder that does not exist.
            File.WriteAllText(drivesFile, "0815;/nowhere\n4711;" + drive + "\n");
        }

        public void Dispose() => File.Delete(drivesFile);

        static void WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times at 25 ms, about 5 s, then asserts once more so that a timeout
            // fails the test.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(25);
            Assert.True(condition());
        }

        async Task<BTRUpdateDeviceModel> Device(ReaderDouble reader, string batch)
        {
            using (MemoryStream zip = new MemoryStream())
            {
                // leaveOpen is true so that disposing the archive writes the zip's directory while
                // the MemoryStream stays usable for ToArray.
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry("firmware.bin").Open())) writer.Write("FIRMWARE 2.0");
                    if (batch != null)
                        using (StreamWriter writer = new StreamWriter(archive.CreateEntry("update.bat").Open())) writer.Write(batch);
                }
                File.WriteAllBytes(Path.Combine(server.Folder, "fw20.zip"), zip.ToArray());
                // Produces lowercase hex with no dashes, for example "AB-CD" becomes "abcd", the
                // same format the index uses for FirmwareHash.
                string hash = BitConverter.ToString(MD5.HashData(zip.ToArray())).Replace("-", "").ToLower();
                File.WriteAllText(Path.Combine(server.Folder, "index.json"),
                    $"[{{\"Version\":\"2.0\",\"FirmwareFilename\":\"fw20.zip\",\"FirmwareHash\":\"{hash}\",\"FirmwareDownload\":\"{server.Url}fw20.zip\",\"Recommended\":\"true\"}}]");
            }
            UpdateManagerModel manager = new UpdateManagerModel("customer", downloads, server.Url + "index.json", 5000);
            BTRUpdateDeviceModel device = new BTRUpdateDeviceModel(reader, manager, true);
            // This call is not awaited; WaitFor instead polls State until the drive lookup has
            // either succeeded or failed.
            device.UpdateDeviceInformationAsync();
            WaitFor(() => device.State == DeviceUpdateStates.ReadyToUpdate || device.State == DeviceUpdateStates.GetDriveLetterFailed);
            return device;
        }

        [Fact]
        public async Task G3_G4_ApplyUpdate_RunsUpdateBatOnTheReadersDrive_RebootsAndReports()
        {
            ReaderDouble reader = new ReaderDouble();
            // The batch copies firmware.bin from its own folder to its first argument, and the
            // assertion below expects that argument to be the reader's drive.
            BTRUpdateDeviceModel device = await Device(reader, "cp \"%~dp0firmware.bin\" \"%1/firmware.bin\"\r\n");
            Assert.Equal(drive, device.DriveLetter);
            Assert.Equal("2.0", device.CurrentFirmware.FirmwareVersion);

            Tuple<bool, UpdateErrors> result = await device.ApplyAvailableUpdateAsync();

            Assert.Equal(Tuple.Create(true, UpdateErrors.None), result);
            Assert.Equal("FIRMWARE 2.0", File.ReadAllText(Path.Combine(drive, "firmware.bin")));
            Assert.Equal(1, reader.Reboots);
            Assert.Equal(DeviceUpdateStates.UpdateSuccessful, device.State);
            // Reports from every test build up in one file, so the last line for serial 4711 is
            // the one checked.
            string report = File.ReadAllLines(server.Reports).Last(l => l.Contains("SerialNumber=4711"));
            Assert.Contains("FirmwareVersionOld=1.0", report);
            Assert.Contains("FirmwareVersionNew=2.0", report);
            Assert.Contains("COMPort=COM7", report);
            Assert.Contains("Status=True", report);
        }

        [Fact]
        public async Task G3_ApplyUpdate_Failures()
        {
            // A zip without update.bat fails with FileNotFound.
            BTRUpdateDeviceModel device = await Device(new ReaderDouble(), null);
            Assert.Equal(UpdateErrors.FileNotFound, (await device.ApplyAvailableUpdateAsync()).Item2);

            // A nonzero exit code from the batch counts as NotSpecified and leaves the device in
            // UpdateFailed.
            device = await Device(new ReaderDouble(), "exit 3");
            Assert.Equal(UpdateErrors.NotSpecified, (await device.ApplyAvailableUpdateAsync()).Item2);
            Assert.Equal(DeviceUpdateStates.UpdateFailed, device.State);

            File.WriteAllText(Path.Combine(server.Folder, "fw20.zip"), "not a zip");
            // The cached download is deleted so this firmware has to be fetched again; its empty
            // hash does not match, which gives DownloadFailed and a report.
            File.Delete(Path.Combine(downloads, "fw20.zip"));
            FirmwareInfoModel broken = new FirmwareInfoModel(new FirmwareRequestData { Version = "2.0", FirmwareFilename = "fw20.zip", FirmwareHash = "", FirmwareDownload = server.Url + "fw20.zip" }, downloads);
            Assert.Equal(UpdateErrors.DownloadFailed, (await device.ApplyAvailableUpdateAsync(broken)).Item2);
            Assert.Contains(File.ReadAllLines(server.Reports), l => l.Contains("ErrorType=DownloadFailed"));

            File.WriteAllText(Path.Combine(downloads, "bad.zip"), "not a zip");
            // The hash is computed from the local file itself, so the check passes and the failure
            // only appears at the unzip step.
            FirmwareInfoModel notZip = new FirmwareInfoModel(new FirmwareRequestData { Version = "2.0", FirmwareFilename = "bad.zip", FirmwareHash = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(Path.Combine(downloads, "bad.zip")))).ToLower(), FirmwareDownload = server.Url + "bad.zip" }, downloads);
            Assert.Equal(UpdateErrors.UnzipFailed, (await device.ApplyAvailableUpdateAsync(notZip)).Item2);

            device.CurrentFirmware = null;
            Assert.Equal(UpdateErrors.NoFirmwareSelected, (await device.ApplyAvailableUpdateAsync()).Item2);

            // Serial 9999 has no entry in drives.txt, so no drive is found and the update stops
            // with DriveLetterUnknown.
            device = await Device(new ReaderDouble { Serial = "9999" }, null);
            Assert.Equal(DeviceUpdateStates.GetDriveLetterFailed, device.State);
            Assert.Equal(UpdateErrors.DriveLetterUnknown, (await device.ApplyAvailableUpdateAsync(broken)).Item2);
        }

        [Fact]
        public async Task G3_ApplyUpdate_ReadsBothPipesOfUpdateBat_AndEndsItAtTheTimeLimit()
        {
            // 200000 bytes on stderr would fill an unread pipe and block the batch; the update
            // must still finish within 20 s.
            BTRUpdateDeviceModel device = await Device(new ReaderDouble(), "head -c 200000 /dev/zero >&2\r\n");
            Assert.Equal(UpdateErrors.None, (await device.ApplyAvailableUpdateAsync().WaitAsync(TimeSpan.FromSeconds(20))).Item2);

            // The 30 s sleep must be cut off by the model's own time limit, which gives
            // NotSpecified before the 20 s wait runs out.
            device = await Device(new ReaderDouble(), "sleep 30\r\n");
            Assert.Equal(UpdateErrors.NotSpecified, (await device.ApplyAvailableUpdateAsync().WaitAsync(TimeSpan.FromSeconds(20))).Item2);
        }

        [Fact]
        public void G5_DriveOfAReaderBySerialNumber()
        {
            // The disk is found by serial number, and its first logical drive's DeviceID is the
            // folder listed for 4711.
            Assert.True(DiskDriveModel.GetAssociatedDrive(DiskDriveModel.GetDiskDrives(), "4711", out DiskDriveModel disk));
            Assert.Equal(drive, disk.Partitions[0].LogicalDrives[0].DeviceID);
            Assert.False(DiskDriveModel.GetAssociatedDrive(DiskDriveModel.GetDiskDrives(), "1234", out _));
        }
    }
}
