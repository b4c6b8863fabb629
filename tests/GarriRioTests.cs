using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GarriRio.Models;
using Xunit;

namespace Tests
{
    public class GarriRioTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs its own server process on
        /// a free port and gets a fresh download folder; Dispose kills that process.
        /// </summary>
        readonly UpdateServer server = new UpdateServer();
        readonly string downloads = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Lower-case hex digits without dashes, the form Entry writes into FirmwareHash.
        /// </summary>
        static string Md5(byte[] data) => BitConverter.ToString(MD5.HashData(data)).Replace("-", "").ToLower();

        string Entry(string version, string file, byte[] content, bool recommended) =>
            $"{{\"Version\":\"{version}\",\"FirmwareFilename\":\"{file}\",\"FirmwareHash\":\"{Md5(content)}\"," +
            $"\"FirmwareDownload\":\"{server.Url}{file}\",\"Recommended\":\"{recommended.ToString().ToLower()}\",\"ChangelogText\":\"log {version}\"}}";

        /// <summary>
        /// Each call replaces the served index.json, so a later manager sees only the newest index.
        /// </summary>
        UpdateManagerModel Manager(string index)
        {
            File.WriteAllText(Path.Combine(server.Folder, "index.json"), index);
            return new UpdateManagerModel("customer", downloads, server.Url + "index.json", 5000);
        }

        [Fact]
        public async Task G1_FirmwareList_DropsInvalidEntries_SortsAndChoosesLastRecommended()
        {
            byte[] fw = { 1, 2, 3 };
            // By the expected results: "2.x" (no numeric version), "3.0" (empty file name), "4.0"
            // (no hash) and "4.1" (no file name) are dropped; the rest are sorted as versions, so
            // 2.10 comes after 2.2 and not between 1.5 and 2.2 as text order would put it; the
            // current firmware is the last recommended one in that order, 2.2, because 2.10 is
            // newer but not recommended.
            UpdateManagerModel manager = Manager("[" + string.Join(",",
                Entry("2.10", "b.zip", fw, false),
                Entry("1.5", "a.zip", fw, true),
                Entry("2.2", "c.zip", fw, true),
                Entry("2.x", "d.zip", fw, true),
                Entry("3.0", "", fw, true),
                "{\"Version\":\"4.0\",\"FirmwareFilename\":\"e.zip\",\"FirmwareDownload\":\"x\"}",
                "{\"Version\":\"4.1\",\"FirmwareHash\":\"00\",\"FirmwareDownload\":\"x\"}") + "]");

            Tuple<bool, UpdateFirmwareListErrors> result = await manager.UpdateFirmwareList();

            Assert.Equal(UpdateFirmwareListErrors.None, result.Item2);
            Assert.Equal(new[] { "1.5", "2.2", "2.10" }, manager.FirmwareList.Select(f => f.FirmwareVersion));
            Assert.Equal("2.2", manager.CurrentFirmware.FirmwareVersion);
            Assert.Equal("log 2.2", manager.CurrentFirmware.Changelog);
        }

        [Fact]
        public async Task G1_FirmwareList_WithoutRecommended_TakesNewest_AndReportsErrors()
        {
            byte[] fw = { 1 };
            // With no recommended entry the newest version, 1.1, is chosen even though it is
            // listed first.
            UpdateManagerModel manager = Manager("[" + Entry("1.1", "a.zip", fw, false) + "," + Entry("1.0", "b.zip", fw, false) + "]");
            Assert.True((await manager.UpdateFirmwareList()).Item1);
            Assert.Equal("1.1", manager.CurrentFirmware.FirmwareVersion);

            // A body that is not JSON gives ParseError; a file the server answers with 404 gives
            // DownloadError, and the manager is expected to go back to Idle.
            manager = Manager("not json");
            Assert.Equal(UpdateFirmwareListErrors.ParseError, (await manager.UpdateFirmwareList()).Item2);

            manager = new UpdateManagerModel("customer", downloads, server.Url + "missing.json");
            Assert.Equal(UpdateFirmwareListErrors.DownloadError, (await manager.UpdateFirmwareList()).Item2);
            Assert.Equal(UpdateManagerStates.Idle, manager.State);
        }

        [Fact]
        public async Task G2_Download_ChecksMd5_AndReplacesAWrongFile()
        {
            byte[] fw = { 9, 8, 7, 6 };
            File.WriteAllBytes(Path.Combine(server.Folder, "fw.zip"), fw);
            // A wrong one-byte fw.zip is put in the download folder first; after the list update
            // the firmware is expected not to count as downloaded, and no file is expected at
            // LocalFilePath.
            File.WriteAllBytes(Path.Combine(downloads, "fw.zip"), new byte[] { 0 });
            UpdateManagerModel manager = Manager("[" + Entry("1.0", "fw.zip", fw, true) + "]");
            await manager.UpdateFirmwareList();
            FirmwareInfoModel firmware = manager.CurrentFirmware;
            Assert.False(firmware.Downloaded);
            Assert.False(File.Exists(firmware.LocalFilePath));

            Tuple<bool, string> result = await firmware.DownloadFirmwareAsync();

            Assert.True(result.Item1);
            Assert.Equal(fw, File.ReadAllBytes(firmware.LocalFilePath));

            // The server now serves bytes whose MD5 differs from the index's hash, so the download
            // reports failure and is expected to leave no file behind.
            File.WriteAllBytes(Path.Combine(server.Folder, "fw.zip"), new byte[] { 1 });
            File.Delete(firmware.LocalFilePath);
            Assert.False((await firmware.DownloadFirmwareAsync()).Item1);
            Assert.False(File.Exists(firmware.LocalFilePath));
        }
    }
}
