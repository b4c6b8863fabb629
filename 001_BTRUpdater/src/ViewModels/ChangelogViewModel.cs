using BTRUpdater.Localization;
using BTRUpdater.MVVM;
using GarriRio.Models;

namespace BTRUpdater.ViewModels
{
    /// <summary>
    /// Content of the changelog popup: the firmware's version and its changelog text.
    /// </summary>
    public class ChangelogViewModel : ViewModelBase
    {
        public ChangelogViewModel(FirmwareInfoModel firmware)
        {
            VersionLabel = new LocalizationData("ChangeLogVersion");
            FirmwareVersion = firmware.FirmwareVersion;
            Changelog = firmware.Changelog;
        }

        public LocalizationData VersionLabel { get; private set; }

        public string FirmwareVersion { get; private set; }

        public string Changelog { get; private set; }
    }
}
