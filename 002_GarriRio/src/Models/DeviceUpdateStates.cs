/*
 * Enumerations for a device's progress through information retrieval, download, update and reboot,
 * and for the reason an update attempt was rejected or failed.
 */
namespace GarriRio.Models
{
    public enum DeviceUpdateStates
    {
        DeviceInfoUnknown,
        RetrievingDeviceInfo,
        GetDeviceInfoFailed,
        GetDriveLetterFailed,
        Downloading,
        DownloadFailed,
        Updating,
        UpdateSuccessful,
        UpdateFailed,
        RebootFailed,
        ReadyToUpdate
    }

    public enum UpdateErrors
    {
        None,
        Busy,
        NoFirmwareSelected,
        DownloadFailed,
        NotSpecified, 
        FolderNotCreated,
        UnzipFailed,
        FileNotFound,
        DriveLetterUnknown
    }
}
