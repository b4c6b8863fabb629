/*
 * Read-only snapshot of one reader's state: port, type, tag and antenna counts, scan mode, HF
 * field status, sound and power permissions, serial number and firmware details.
 */
using System;
using System.Collections.Concurrent;

namespace ReaderManagement
{
    public class RfidReaderInfos
    {
        /// <summary>
        /// All thirteen values are assigned here and cannot change later, because every setter is
        /// private.
        /// </summary>
        public RfidReaderInfos(String portName, String type, int tagCount, int antennaeCount, int scanMode, short hfFieldStatus, bool allowSoundPlay, bool allowHfPowerSet, string serialNumber, string firmwareVersion, string firmwareBuild, string firmwareDate, bool firmwareUpdate)
        {
            PortName = portName;
            Type = type;
            TagCount = tagCount;
            AntennaeCount = antennaeCount;
            ScanMode = scanMode;
            HfFieldStatus = hfFieldStatus;
            AllowSoundPlay = allowSoundPlay;
            AllowHfPowerSet = allowHfPowerSet;
            // The firmware fields are assigned in a different order from the parameters, but each
            // one from its matching parameter.
            FirmwareDate = firmwareDate;
            FirmwareVersion = firmwareVersion;
            FirmwareBuild = firmwareBuild;
            SerialNumber = serialNumber;
            FirmwareUpdate = firmwareUpdate;
        }

        public string PortName { get; private set; }

        public String Type { get; private set; }

        public int TagCount { get; private set; }

        public int AntennaeCount { get; private set; }

        public int ScanMode { get; private set; }

        public short HfFieldStatus { get; private set; }
        public bool AllowSoundPlay { get; private set; }
        public bool AllowHfPowerSet { get; private set; }

        public string SerialNumber { get; private set; }
        public string FirmwareVersion { get; private set; }
        public string FirmwareBuild { get; private set; }
        public string FirmwareDate { get; private set; }
        public bool FirmwareUpdate { get; private set; }

    }
}
