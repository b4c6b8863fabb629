/*
 * Updates the firmware of one device in stages: it reads the device's identity, finds its
 * mass-storage drive letter, then downloads, unpacks and runs an update package against that drive
 * and reboots the device. UpdateDeviceInformationAsync has to succeed first, because it fills
 * SerialNumber, the firmware fields and DriveLetter, which the update path needs and reports.
 * Progress is published through State and a DeviceInfo change notification. Update attempts that
 * pass the guards report their result through ReportModel.ReportProgress.
 */
using GarriRio.Interfaces;
using GarriRio.Models.WMI;
using GarriRio.Tools;
using System;
using System.IO;
using System.Threading.Tasks;

namespace GarriRio.Models.Devices
{
    public class BTRUpdateDeviceModel : UpdateDeviceModelBase
    {
        /// <summary>
        /// Typed reference to the same device passed to the base, needed for the information and
        /// reboot calls that IComDevice lacks.
        /// </summary>
        private IComDeviceBTR AssociatedDevice
        {
            get; set;
        }
        public BTRUpdateDeviceModel(IComDeviceBTR device, UpdateManagerModel updateManager, bool updateFirmwareList = false) : base (device, updateManager, updateFirmwareList)
        {            
            AssociatedDevice = device;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; its outcome is seen only through State.
        /// It returns at once while IsBusy is true.
        /// </summary>
        public async override void UpdateDeviceInformationAsync()
        {
            if(IsBusy)
            {
                return;
            }

            // The fields are cleared before the query so that a failure at any later step leaves
            // no stale values from an earlier read.
            State = DeviceUpdateStates.RetrievingDeviceInfo;
            SerialNumber = null;
            FirmwareVersion = null;
            FirmwareVersionSplit = null;
            FirmwareBuild = null;
            FirmwareDate = null;
            DriveLetter = null;

            Tuple<bool, string, string, string, string> deviceInformation;
            try
            {
                // Item1 is the success flag; Items 2 to 5 carry serial number, version, build and
                // date, as assigned below.
                deviceInformation = await AssociatedDevice.GetDeviceInformationAsync();
            }
            catch
            {
                // Each failure path raises DeviceInfo before setting State, so the cleared fields
                // are announced before the state change.
                NotifyPropertyChanged("DeviceInfo");
                State = DeviceUpdateStates.GetDeviceInfoFailed;

                return;
            }

            if(!deviceInformation.Item1)
            {
                NotifyPropertyChanged("DeviceInfo");
                State = DeviceUpdateStates.GetDeviceInfoFailed;

                return;
            }

            SerialNumber = deviceInformation.Item2;
            FirmwareVersion = deviceInformation.Item3;
            FirmwareVersionSplit = FirmwareInfoModel.SplitVersionIntoComponents(FirmwareVersion);
            FirmwareBuild = deviceInformation.Item4;
            FirmwareDate = deviceInformation.Item5;

            try
            {
                DiskDriveModel drive;
                // The drive is located by matching the device's serial number against the
                // enumerated disk drives.
                if(!DiskDriveModel.GetAssociatedDrive(await DiskDriveModel.GetDiskDrivesAsync(true), deviceInformation.Item2, out drive))
                {
                    NotifyPropertyChanged("DeviceInfo");
                    State = DeviceUpdateStates.GetDriveLetterFailed;

                    return;
                }

                // Takes the first logical disk of the first partition, a WMI DeviceID such as
                // "E:"; an empty partition or logical-drive list throws here, and the catch below
                // reports it as GetDriveLetterFailed.
                DriveLetter = drive.Partitions[0].LogicalDrives[0].DeviceID;
            }
            catch
            {
                NotifyPropertyChanged("DeviceInfo");
                State = DeviceUpdateStates.GetDriveLetterFailed;

                return;
            }

            if (UpdateFirmwareList)
            {
                try
                {
                    // Failures while refreshing the firmware list are ignored, so they do not stop
                    // the device from reaching ReadyToUpdate.
                    await UpdateManager.UpdateFirmwareList();
                }
                catch
                {
                }
            }       

            NotifyPropertyChanged("DeviceInfo");
            State = DeviceUpdateStates.ReadyToUpdate;
        }

        public async override Task<Tuple<bool, UpdateErrors>> ApplyAvailableUpdateAsync(FirmwareInfoModel firmware = null)
        {
            return await ApplyAvailableUpdateInternalAsync(firmware);
        }

        private async Task<Tuple<bool, UpdateErrors>> ApplyAvailableUpdateInternalAsync(FirmwareInfoModel firmware = null)
        {
            // An explicit firmware argument wins; otherwise CurrentFirmware is used.
            FirmwareInfoModel fw = (firmware == null) ? CurrentFirmware : firmware;

            // Guard failures return before any state change or report.
            if (IsBusy)
            {
                return new Tuple<bool, UpdateErrors>(false, UpdateErrors.Busy);
            }

            if (fw == null)
            {
                return new Tuple<bool, UpdateErrors>(false, UpdateErrors.NoFirmwareSelected);
            }

            if (DriveLetter == null)
            {
                return new Tuple<bool, UpdateErrors>(false, UpdateErrors.DriveLetterUnknown);
            }

            State = DeviceUpdateStates.Updating;

            bool success = false;

            // Refreshes the firmware's file state before Downloaded is consulted.
            fw.RefreshFileState(true);
            if (!fw.Downloaded)
            {
                State = DeviceUpdateStates.Downloading;

                Tuple<bool, string> retValue = null;
                try
                {
                    retValue = await fw.DownloadFirmwareAsync();
                    success = retValue.Item1;
                }
                catch (Exception ex)
                {
                    // Any thrown exception, including one caused by a null result, becomes a
                    // failure carrying the exception message into the report.
                    retValue = new Tuple<bool, string>(false, ex.Message);
                    success = false;
                }

                if (!success)
                {
                    State = DeviceUpdateStates.DownloadFailed;

                    ReportModel.ReportProgress(UpdateManager.customerHash, FirmwareVersion, FirmwareBuild, FirmwareDate, fw.FirmwareVersion, fw.FileName, Device.PortName, DriveLetter, SerialNumber, false, UpdateErrors.DownloadFailed.ToString(), retValue?.Item2);
                    return new Tuple<bool, UpdateErrors>(false, UpdateErrors.DownloadFailed);
                }
            }

            UpdateErrors errorState = UpdateErrors.None;
            string output = "";
            string errorOutput = "";
            State = DeviceUpdateStates.Updating;
            string reportErrorMsg = "";

            // Unzipping and the batch run execute on a thread-pool thread; they pass results back
            // through the captured errorState, output, errorOutput and reportErrorMsg, which are
            // read only after the await.
            success = await Task.Run(() =>
            {
                string tempDir;

                // Once the folder exists, each path below deletes tempDir before returning.
                if (!IOTools.GetTemporaryDirectory(out tempDir, out reportErrorMsg, 10))
                {
                    errorState = UpdateErrors.FolderNotCreated;
                    return false;
                }

                if (!IOTools.UnzipFiles(fw.LocalFilePath, tempDir, out reportErrorMsg))
                {
                    errorState = UpdateErrors.UnzipFailed;
                    IOTools.DeleteFolder(tempDir);
                    return false;
                }

                IOTools.ExecuteCommandErrorCodes exeErr;
                // Runs the package's batch file from the unpacked folder with DriveLetter as its
                // argument, bounded by the manager's process timeout.
                if (IOTools.ExecuteCommand(Path.Combine(tempDir, Defines.BATCH_FILE_NAME), out exeErr, UpdateManager.processTimeoutMs, out output, out errorOutput, new string[] { DriveLetter }))
                {
                    IOTools.DeleteFolder(tempDir);
                    return true;
                }

                // Only a missing batch file gets a specific error; every other execution failure
                // maps to NotSpecified.
                if (exeErr == IOTools.ExecuteCommandErrorCodes.FileNotFound)
                {
                    errorState = UpdateErrors.FileNotFound;
                }
                else
                {
                    errorState = UpdateErrors.NotSpecified;
                }

                IOTools.DeleteFolder(tempDir);

                // Appends the captured streams to the report text; for example, output "x" with
                // blank error output adds just "output: x".
                reportErrorMsg += (string.IsNullOrWhiteSpace(output)) ? "" : "output: " + output;
                reportErrorMsg += (string.IsNullOrWhiteSpace(errorOutput)) ? "" : "error: " + errorOutput;

                return false;
            });

            if (!success)
            {
                State = DeviceUpdateStates.UpdateFailed;
            }
            else
            {
                // UpdateSuccessful is set before the reboot and is replaced only if the reboot
                // returns false.
                State = DeviceUpdateStates.UpdateSuccessful;

                try
                {
                    // If RebootDeviceAsync throws, success stays true from the update; only a
                    // false return marks the attempt failed, still with errorState None.
                    success = await AssociatedDevice.RebootDeviceAsync(5000);
                }
                catch
                {
                    // dont care
                }

                if(!success)
                {
                    State = DeviceUpdateStates.RebootFailed;
                }
            }

            // Reports the result whether the update failed, only the reboot failed, or both
            // succeeded.
            ReportModel.ReportProgress(UpdateManager.customerHash, FirmwareVersion, FirmwareBuild, FirmwareDate, fw.FirmwareVersion, fw.FileName, Device.PortName, DriveLetter, SerialNumber, success, errorState.ToString(), reportErrorMsg);

            return new Tuple<bool, UpdateErrors>(success, errorState);
        }
    }
}
