/*
 * Represents one firmware release from the downloaded index. The constructor copies the JSON
 * entry's fields and derives a numeric (major, minor) pair and a local file path inside the
 * download folder. CheckValues and ClearAndRefresh drop entries that have a missing field, a
 * version not of the form digits.digits, or a path that resolves outside that folder.
 * RefreshFileState sets Downloaded by comparing the local file's MD5 with the listed hash, and
 * DownloadFirmwareAsync wraps one download between such checks. CompareTo orders releases by the
 * numeric pair, so a List of them sorts from lowest to highest version.
 */
using GarriRio.MVVM;
using GarriRio.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GarriRio.Models
{
    public class FirmwareInfoModel : ModelBase, IComparable
    {
        /// <summary>
        /// Matches exactly two dot-separated runs of digits, such as "3.14"; "3.14.1" or any letter
        /// fails.
        /// </summary>
        static Regex FirmwareVersionRegex = new Regex(@"^\d+\.\d+$", RegexOptions.Compiled);
        private string firmwareVersion;
        /// <summary>
        /// Numeric (major, minor) form of FirmwareVersion, null when the string fails the regex;
        /// comparisons use this pair, so "2.10" ranks above "2.9".
        /// </summary>
        private Tuple<Int16, Int16> firmwareVersionSplit;
        private string firmwareBuild;
        private string firmwareDate;
        private string fileName;
        private string downloadFileURL;
        private string localFilePath;
        private string fileHash;
        private bool downloaded;
        private string changelog;
        private bool isDownloading;
        private bool isRecommended;

        public FirmwareInfoModel(FirmwareRequestData data, string downloadFolderPath)
        {
            FirmwareVersion = data.Version;
            // Convert.ToInt16 throws OverflowException for a part above 32767, so an entry such as
            // "40000.1" fails here in the constructor, before any filtering.
            FirmwareVersionSplit = SplitVersionIntoComponents(FirmwareVersion);
            FirmwareBuild = null;
            FirmwareDate = null;
            FileName = data.FirmwareFilename;
            // This is null when FileName is missing or resolves outside the download folder, and
            // CheckValues then rejects the entry.
            LocalFilePath = CombineInFolder(downloadFolderPath, FileName);
            DownloadFileURL = data.FirmwareDownload;
            FileHash = data.FirmwareHash;
            Downloaded = false;
            // Only a case-insensitive "true" counts; null, "yes" or "1" all give false.
            IsRecommended = data.Recommended != null && data.Recommended.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            Changelog = data.ChangelogText;
        }

        /// <summary>
        /// True only when every field needed to download and verify the file is present;
        /// FirmwareBuild, FirmwareDate and Changelog are not checked.
        /// </summary>
        public bool CheckValues()
        {
            return IsValidFirmwareVersion(FirmwareVersion) && 
                !string.IsNullOrWhiteSpace(FileName) && 
                !string.IsNullOrWhiteSpace(FileHash) &&
                !string.IsNullOrWhiteSpace(DownloadFileURL) &&
                !string.IsNullOrWhiteSpace(LocalFilePath);
        }

        public void RefreshFileState(bool deleteFileIfWrongHash)
        {
            string md5Hash = null;
            bool fileExists = File.Exists(LocalFilePath);
            // Short-circuiting keeps GetMD5Hash from running on a missing file. The comparison is
            // ordinal and case-sensitive, and GetMD5Hash yields 32 lowercase hex digits without
            // dashes, so FileHash only matches when it is written the same way.
            bool validFile = fileExists && IOTools.GetMD5Hash(LocalFilePath, out md5Hash) && md5Hash.Equals(fileHash);

            if (deleteFileIfWrongHash)
            {
                // A mismatching or unreadable file is removed so the next download starts from an
                // empty path; a failed delete is ignored, and Downloaded still ends up false.
                if (fileExists && !validFile)
                {
                    try { File.Delete(LocalFilePath); }
                    catch { }
                }
            }

            Downloaded = validFile;
        }

        public static void ClearAndRefresh(IList<FirmwareInfoModel> list)
        {
            // Walking from the end keeps RemoveAt from shifting items that have not been visited
            // yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!list[i].CheckValues())
                {
                    list.RemoveAt(i);
                    continue;
                }

                list[i].RefreshFileState(true);
            }
        }

        private void UpdateLocalFilePath(string downloadFolderPath)
        {
            LocalFilePath = CombineInFolder(downloadFolderPath, FileName);
        }

        private static string CombineInFolder(string folderPath, string fileName)
        {
            try
            {
                string combined = Path.Combine(folderPath, fileName);
                // Adding one separator to the trimmed full folder path keeps a sibling such as
                // "C:\fw2" from passing as a prefix of "C:\fw". For example, folder "C:\fw" with
                // file "..\x.bin" resolves to "C:\x.bin", which does not start with "C:\fw\", so
                // null is returned.
                string baseFull = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(combined);
                // When the path is accepted, the combined path is returned as built, not the
                // normalised full path.
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) ? combined : null;
            }
            catch
            {
                // A null folder or file name makes Path.Combine throw, and that ends here as null.
                return null;
            }
        }

        // Methods

        // GT
        public bool FirmwareGreaterThan(string reference)
        {
            return FirmwareGreaterThan(SplitVersionIntoComponents(reference));
        }

        public bool FirmwareGreaterThan(FirmwareInfoModel reference)
        {
            // A missing reference counts as lower, so any release ranks above nothing.
            if (reference == null)
            {
                return true;
            }

            return FirmwareGreaterThan(reference.FirmwareVersionSplit);
        }

        public bool FirmwareGreaterThan(Tuple<Int16, Int16> reference)
        {
            // A null pair, including one from an invalid reference string, counts as lower than
            // anything, even a release whose own pair is null.
            if (reference == null)
            {
                return true;
            }

            if (FirmwareVersionSplit == null)
            {
                return false;
            }

            // Major decides first and minor only breaks a tie: (1,9) against (2,0) gives false,
            // and (2,10) against (2,9) gives true.
            return FirmwareVersionSplit.Item1 > reference.Item1 || (FirmwareVersionSplit.Item1 == reference.Item1 && FirmwareVersionSplit.Item2 > reference.Item2);
        }

        // EQ
        public bool FirmwareEqual(FirmwareInfoModel reference)
        {
            if (reference == null)
            {
                return false;
            }

            return FirmwareEqual(reference.FirmwareVersionSplit);
        }

        public bool FirmwareEqual(Tuple<Int16, Int16> reference)
        {
            // Null on either side never counts as equal, so two releases with invalid versions are
            // not equal.
            if (reference == null || FirmwareVersionSplit == null)
            {
                return false;
            }

            return FirmwareVersionSplit.Item1 == reference.Item1 && FirmwareVersionSplit.Item2 == reference.Item2;
        }

        public static bool IsValidFirmwareVersion(string version)
        {
            return !string.IsNullOrEmpty(version) && FirmwareVersionRegex.IsMatch(version);
        }


        /// <summary>
        /// Returns 1, 0 or -1 from the two version checks; an argument that is null or not a
        /// FirmwareInfoModel gives 1. The fwList.Sort call in UpdateManagerModel uses this to
        /// produce ascending order.
        /// </summary>
        public int CompareTo(object obj)
        {
            FirmwareInfoModel o = obj as FirmwareInfoModel;
            if (FirmwareGreaterThan(o))
            {
                return 1;
            }

            if (FirmwareEqual(o))
            {
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Returns (success, error message). A file that is already present and verified returns
        /// (true, "") without touching the network.
        /// </summary>
        public async Task<Tuple<bool, string>> DownloadFirmwareAsync()
        {
            RefreshFileState(true);

            if (Downloaded)
            {
                return new Tuple<bool, string>(true, "");
            }

            try
            {
                Tuple<bool, string> downloadResult = await Downloader.DownloadFileAsync(DownloadFileURL, LocalFilePath);
                if (downloadResult.Item1 == false)
                {
                    // Any partial file left by the failed attempt is hashed and deleted on
                    // mismatch.
                    RefreshFileState(true);
                    return new Tuple<bool, string>(false, downloadResult.Item2);
                }
            }
            catch (Exception e)
            {
                RefreshFileState(true);
                return new Tuple<bool, string>(false, e.Message ?? "");
            }

            // Success depends on the hash check, not on the transfer finishing: a completed file
            // with the wrong MD5 is deleted here, and the call returns (false, "").
            RefreshFileState(true);
            return new Tuple<bool, string>(Downloaded, "");
        }

        /// <summary>
        /// Returns null for anything that fails IsValidFirmwareVersion; for example, "1.05" gives
        /// (1, 5).
        /// </summary>
        public static Tuple<Int16, Int16> SplitVersionIntoComponents(string version)
        {
            if (!IsValidFirmwareVersion(version))
            {
                return null;
            }

            string[] subVersions = version.Split('.');

            return new Tuple<Int16, Int16>(Convert.ToInt16(subVersions[0]), Convert.ToInt16(subVersions[1]));
        }

        public override string ToString()
        {
            return FirmwareVersion.ToString();
        }

        // Properties

        public string FirmwareVersion
        {
            get
            {
                return firmwareVersion;
            }
            // Private setters like this one raise PropertyChanged on every assignment, even when
            // the value is unchanged; only FirmwareVersionSplit and IsRecommended skip unchanged
            // values.
            private set
            {
                firmwareVersion = value;
                NotifyPropertyChanged();
            }
        }
        public Tuple<Int16,Int16> FirmwareVersionSplit
        {
            get
            {
                return firmwareVersionSplit;
            }
            set
            {
                // Tuple does not overload ==, so this compares references, and assigning an equal
                // but new pair still notifies.
                if (firmwareVersionSplit == value)
                {
                    return;
                }
                firmwareVersionSplit = value;
                NotifyPropertyChanged();
            }
        }
        public string FirmwareBuild
        {
            get
            {
                return firmwareBuild;
            }
            private set
            {
                firmwareBuild = value;
                NotifyPropertyChanged();
            }
        }
        public string FirmwareDate
        {
            get
            {
                return firmwareDate;
            }
            private set
            {
                firmwareDate = value;
                NotifyPropertyChanged();
            }
        }
        public string FileName
        {
            get
            {
                return fileName;
            }
            private set
            {
                fileName = value;
                NotifyPropertyChanged();
            }
        }
        public string DownloadFileURL
        {
            get
            {
                return downloadFileURL;
            }
            private set
            {
                downloadFileURL = value;
                NotifyPropertyChanged();
            }
        }
        public string LocalFilePath
        {
            get
            {
                return localFilePath;
            }
            private set
            {
                localFilePath = value;
                NotifyPropertyChanged();
            }
        }
        public string FileHash
        {
            get
            {
                return fileHash;
            }
            private set
            {
                fileHash = value;
                NotifyPropertyChanged();
            }
        }
        public bool Downloaded
        {
            get
            {
                return downloaded;
            }
            private set
            {
                downloaded = value;
                NotifyPropertyChanged();
            }
        }
        public string Changelog
        {
            get
            {
                return changelog;
            }
            private set
            {
                changelog = value;
                NotifyPropertyChanged();
            }
        }
        public bool IsDownloading
        {
            get
            {
                return isDownloading;
            }
            private set
            {
                isDownloading = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsRecommended
        {
            get
            {
                return isRecommended;
            }
            private set
            {
                if(isRecommended == value)
                {
                    return;
                }

                isRecommended = value;
                NotifyPropertyChanged();
            }
        }
    }
}
