// Stand-in for FTDI's managed wrapper FTD2XX_NET (not served by NuGet): only the members that
// DRV8811 calls. The "connected" FTDI devices are the lines of the file named by the environment
// variable FTD2XX_DEVICES, one device a line: description;serial number;COM port.
using System.IO;

namespace FTD2XX_NET
{
    public class FTDI
    {
        /// <summary>
        /// This stub has only three statuses, so FT_DEVICE_NOT_FOUND is 1 and FT_DEVICE_NOT_OPENED
        /// is 2. In FTDI's enum, FT_INVALID_HANDLE comes between FT_OK and FT_DEVICE_NOT_FOUND,
        /// which makes those two 2 and 3.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
        }

        string openPort;

        static string[][] Devices()
        {
            string file = System.Environment.GetEnvironmentVariable("FTD2XX_DEVICES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new string[0][];
            }
            string[] lines = File.ReadAllLines(file);
            string[][] devices = new string[lines.Length][];
            for (int i = 0; i < lines.Length; i++)
            {
                devices[i] = lines[i].Split(';');
            }
            return devices;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Devices().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[][] devices = Devices();
            for (int i = 0; i < devicelist.Length && i < devices.Length; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE { Description = devices[i][0], SerialNumber = devices[i][1] };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            foreach (string[] device in Devices())
            {
                if (device[1] == serialnumber)
                {
                    openPort = device[2];
                    return FT_STATUS.FT_OK;
                }
            }
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = openPort;
            return openPort == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            openPort = null;
            return FT_STATUS.FT_OK;
        }
    }
}
