/*
 * Finds the logical disks mounted on a disk partition through WMI and returns their DeviceIDs,
 * which are drive letters such as "E:".
 */
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;

namespace GarriRio.Models.WMI
{
    public class LogicalDriveModel
    {
        #region METHODS
        public static List<LogicalDriveModel> GetLogicalDriveFromPartition(string deviceID)
        {
            List<LogicalDriveModel> drives = new List<LogicalDriveModel>();

            // Follows Win32_LogicalDiskToPartition from the partition to its Win32_LogicalDisk
            // objects, escaping quotes in the id as the partition query does; a partition with no
            // mounted volume yields an empty list.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID=\"" + deviceID?.Replace("\"", "\\\"") + "\"} WHERE AssocClass = Win32_LogicalDiskToPartition"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    drives.Add(new LogicalDriveModel() { DeviceID = mo["DeviceID"].ToString() });
                }
            }

            return drives;
        }

        /// <summary>
        /// Thread-pool wrapper around the blocking query.
        /// </summary>
        public static async Task<List<LogicalDriveModel>> GetLogicalDriveFromPartitionAsync(string deviceID)
        {
            return await Task.Run(() => GetLogicalDriveFromPartition(deviceID));
        }
        #endregion

        #region PROPERTY
        public string DeviceID
        {
            get; private set;
        }
        #endregion
    }
}
