using System;
using System.IO;

namespace BTRUpdaterResources
{
    public static class Defines
    {
        public static readonly string APPLICATION_NAME = "BTR Updater";

        // true: every reader is offered the current firmware; false: the firmware is chosen by hand
        public static readonly bool INSTALL_CURRENT_FIRMWARE_MODE = true;

        // the reader manager keeps its ReaderTypes.xml here
        public static readonly string APPLICATION_FOLDER_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APPLICATION_NAME);

        public static readonly bool REMOVE_DEVICE_ON_DRIVE_LOST = true;
    }
}
