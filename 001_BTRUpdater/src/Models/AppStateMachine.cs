/*
 * Holds the app-wide install-current-firmware switch, which starts from a compile-time default.
 * Every assignment broadcasts the new value as a boxed bool through the Mediator, even when the
 * value is unchanged.
 */
using BTRUpdater.MVVM;
using BTRUpdaterResources;

namespace BTRUpdater.Models
{
    public static class AppStateMachine
    {
        public static readonly string MSG_INSTALL_CURRENT_FIRMWARE_MODE_CHANGE = "APP_STATE_MACHINE_INSTALL_CURRENT_FIRMWARE_MODE_CHANGE";

        private static bool installCurrentFirmwareMode = Defines.INSTALL_CURRENT_FIRMWARE_MODE;

        public static bool InstallCurrentFirmwareMode
        {
            get
            {
                return installCurrentFirmwareMode;
            }
            set
            {
                installCurrentFirmwareMode = value;
                Mediator.NotifyColleagues(MSG_INSTALL_CURRENT_FIRMWARE_MODE_CHANGE, installCurrentFirmwareMode);
            }
        }
    }
}
