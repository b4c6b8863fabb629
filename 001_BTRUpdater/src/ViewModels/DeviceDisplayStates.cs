/*
 * Enumerates the states a device entry can be shown in, covering device info retrieval,
 * downloading, updating and their failure and up-to-date outcomes.
 */
namespace BTRUpdater.ViewModels
{
    public enum DeviceDisplayStates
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
        ReadyToUpdate,
        UpdateAvailable,
        NoUpdateAvailable,
        DeviceUpToDate
    }
}
