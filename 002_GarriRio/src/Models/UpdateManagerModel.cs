/*
 * Process-wide coordinator that holds the firmware list and the selected firmware shared by the
 * device models. InitializeInstance creates the singleton and the ReportModel, and it must run
 * before Instance is read. UpdateFirmwareList downloads the JSON index, builds a FirmwareInfoModel
 * for each entry on a worker thread, filters and hash-checks them, and sorts them by version. It
 * then refills the shared collection and picks CurrentFirmware. State rejects overlapping
 * refreshes and is set back to Idle on each return after it was changed.
 */
using GarriRio.MVVM;
using GarriRio.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GarriRio.Models
{
    public class UpdateManagerModel : ModelBase
    {
        /// <summary>
        /// Only InitializeInstance assigns this, and only once.
        /// </summary>
        private static UpdateManagerModel instance;
        internal string downloadFolderPath = "";
        internal string indexUrl = "";
        internal string customerHash = "";
        /// <summary>
        /// In milliseconds; the constructor substitutes Defines.DEFAULT_PROCESS_TIMEOUT_MS when
        /// null is passed.
        /// </summary>
        internal int processTimeoutMs;
        private ObservableCollection<FirmwareInfoModel> firmwareList = new ObservableCollection<FirmwareInfoModel>();
        private FirmwareInfoModel currentFirmware;
        private UpdateManagerStates state;

        public UpdateManagerModel(
            string customerHash,
            string downloadFolderPath,
            string indexUrl,
            int? processTimeoutMs = null)
        {

            // A blank folder or index URL throws ArgumentNullException without a parameter name;
            // customerHash is stored unchecked.
            if (string.IsNullOrWhiteSpace(downloadFolderPath) ||
                string.IsNullOrWhiteSpace(indexUrl))
            {
                throw new ArgumentNullException();
            }
            this.customerHash = customerHash;
            this.downloadFolderPath = downloadFolderPath;
            this.indexUrl = indexUrl;

            this.processTimeoutMs = processTimeoutMs ?? Defines.DEFAULT_PROCESS_TIMEOUT_MS;
        }

        public static UpdateManagerModel Instance
        {
            get
            {
                if(instance == null)
                {
                    throw new Exception("The instance has to be initialized using InitializeInstance before the first call");
                }

                return instance;
            }
        }

        public static void InitializeInstance(
            string customerHash, 
            string downloadFolderPath, 
            string indexUrl, 
            int? processTimeoutMs = null,
            string reportUrl = null, 
            bool reportEnabled = false)
        {
            // Calls after the first are ignored entirely, including their report URL and flag.
            if (instance == null)
            {
                instance = new UpdateManagerModel(
                    customerHash,
                    downloadFolderPath, 
                    indexUrl, 
                    processTimeoutMs);

                ReportModel.InitializeInstance(reportEnabled, reportUrl);
            }
        }

        public async Task<Tuple<bool, UpdateFirmwareListErrors>> UpdateFirmwareList()
        {
            // Any state other than Idle rejects the call with (false, IsIdle) and leaves State
            // unchanged.
            if(State != UpdateManagerStates.Idle)
            {
                return new Tuple<bool, UpdateFirmwareListErrors>(false, UpdateFirmwareListErrors.IsIdle);
            }

            State = UpdateManagerStates.UpdatingFirmwareList;

            List<FirmwareInfoModel> fwList = new List<FirmwareInfoModel>();

            Tuple<bool, UpdateFirmwareListErrors> stateTmp;
            try
            {
                // Downloading, parsing and MD5-hashing every listed file run on the thread pool;
                // fwList is filled there and read only after the await.
                stateTmp = await Task.Run(async () =>
                {
                    string fileContent = await Downloader.DownloadStringAsync(indexUrl);
                    // Null is the Downloader's signal for any failure, which it has already
                    // logged.
                    if (fileContent == null)
                    {
                        return new Tuple<bool, UpdateFirmwareListErrors>(false, UpdateFirmwareListErrors.DownloadError);
                    }

                    try
                    {
                        // A JSON "null" gives a null list, and the foreach then throws; that ends
                        // as ParseError, as does an OverflowException from a version part above
                        // 32767.
                        List<FirmwareRequestData> requestList = JsonConvert.DeserializeObject<List<FirmwareRequestData>>(fileContent);

                        foreach (FirmwareRequestData data in requestList)
                        {
                            fwList.Add(new FirmwareInfoModel(data, downloadFolderPath));
                        }
                    }
                    catch
                    {
                        return new Tuple<bool, UpdateFirmwareListErrors>(false, UpdateFirmwareListErrors.ParseError);
                    }

                    // Removes incomplete entries and deletes local files with the wrong hash
                    // before sorting.
                    FirmwareInfoModel.ClearAndRefresh(fwList);
                    // Ascending by CompareTo, so the last element is the highest version.
                    fwList.Sort();

                    return new Tuple<bool, UpdateFirmwareListErrors>(true, UpdateFirmwareListErrors.None);
                });
            }
            catch (Exception)
            {
                // Any other exception escaping the worker is reported as NotSpecified.
                State = UpdateManagerStates.Idle;
                return new Tuple<bool, UpdateFirmwareListErrors>(false, UpdateFirmwareListErrors.NotSpecified);
            }


            if (stateTmp.Item1 == false)
            {
                State = UpdateManagerStates.Idle;
                return stateTmp;
            }

            FirmwareInfoModel lastRecommended = null;

            // The existing collection is cleared and refilled rather than replaced, so device
            // models holding this same instance see the new items.
            FirmwareList.Clear();
            for (int i = 0; i < fwList.Count; i++)
            {
                FirmwareList.Add(fwList[i]);

                // Because the list is ascending, the last recommended entry is the highest
                // recommended version: 1.0 (recommended), 1.2, 2.0 (recommended) selects 2.0.
                if (fwList[i].IsRecommended)
                {
                    lastRecommended = fwList[i];
                }
            }

            // With nothing recommended, the highest version is chosen, and an empty list leaves
            // CurrentFirmware null.
            if (lastRecommended == null && fwList.Count > 0)
            {
                lastRecommended = fwList[fwList.Count - 1];
            }

            // Setting CurrentFirmware notifies every subscribed UpdateDeviceModelBase, which
            // copies the new value.
            CurrentFirmware = lastRecommended;

            State = UpdateManagerStates.Idle;
            return new Tuple<bool, UpdateFirmwareListErrors>(true, UpdateFirmwareListErrors.None);
        }

        public ObservableCollection<FirmwareInfoModel> FirmwareList
        {
            get
            {
                return firmwareList;
            }
            set
            {
                if (firmwareList == value)
                {
                    return;
                }
                firmwareList = value;
                NotifyPropertyChanged();
            }
        }

        public FirmwareInfoModel CurrentFirmware
        {
            get
            {
                return currentFirmware;
            }
            set
            {
                if (currentFirmware == value)
                {
                    return;
                }
                currentFirmware = value;
                NotifyPropertyChanged();
            }
        }

        public UpdateManagerStates State
        {
            get
            {
                return state;
            }
            set
            {
                // Notifies on every assignment, even Idle to Idle.
                state = value;
                NotifyPropertyChanged();
            }
        }
    }
}
