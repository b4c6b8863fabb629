/*
 * Lists the partitions of a disk drive through WMI, each with its logical drives, so a disk can be
 * traced to its drive letters.
 */
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;

namespace GarriRio.Models.WMI
{
    public class DiskPartitionModel
    {
        #region METHODS
        public static List<DiskPartitionModel> GetDiskPartitions(string diskDriveId)
        {
            List<DiskPartitionModel> partitions = new List<DiskPartitionModel>();

            // An ASSOCIATORS OF query walks from Win32_DiskDrive to its Win32_DiskPartition
            // objects; double quotes in the id are backslash-escaped to keep the quoted key valid,
            // and a null id becomes an empty key.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID=\"" + diskDriveId?.Replace("\"", "\\\"") + "\"} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    // Logical drives are queried synchronously for each partition, one extra WMI
                    // query per partition.
                    partitions.Add(new DiskPartitionModel { DeviceID = mo["DeviceID"].ToString(), LogicalDrives = LogicalDriveModel.GetLogicalDriveFromPartition(mo["DeviceID"].ToString()) });
                }
            }

            return partitions;
        }

        /// <summary>
        /// Runs the blocking query on the thread pool.
        /// </summary>
        public static async Task<List<DiskPartitionModel>> GetDiskPartitionsAsync(string diskDriveId)
        {
            return await Task.Run(() => GetDiskPartitions(diskDriveId));
        }
        #endregion

        #region PROPERTIES
        public string DeviceID
        {
            get; private set;
        }

        public List<LogicalDriveModel> LogicalDrives
        {
            get; private set;
        }
        #endregion
    }
}
