/*
 * Lists physical disks through the WMI class Win32_DiskDrive, optionally with their partitions,
 * and finds the disk that belongs to a device by serial number. GetDiskDrives runs the query
 * synchronously; GetDiskDrivesAsync only moves that call onto the thread pool. A disk matches only
 * when its serial is equal and it has exactly one partition holding exactly one logical drive.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;

namespace GarriRio.Models.WMI
{
    public class DiskDriveModel
    {
        public string Caption { get; private set; }
        public string DeviceID { get; private set; }
        public string Model { get; private set; }
        public string PNPDeviceID { get; private set; }
        public string SerialNumber { get; private set; }
        public List<DiskPartitionModel> Partitions { get; private set; }

        public DiskDriveModel()
        {

        }

        public static List<DiskDriveModel> GetDiskDrives(bool getPartitions = true)
        {
            List<DiskDriveModel> diskDrives = new List<DiskDriveModel>();

            using (var searcher = new ManagementObjectSearcher(new WqlObjectQuery(
                "SELECT Caption, DeviceID, Model, PNPDeviceID, SerialNumber FROM Win32_DiskDrive")))
            {
                using (ManagementObjectCollection results = searcher.Get())
                foreach (var drv in results)
                {
                    // Only SerialNumber is read with ?., so it may be null. Backslashes in
                    // DeviceID are doubled for the WQL string literal, turning \\.\PHYSICALDRIVE1
                    // into \\\\.\\PHYSICALDRIVE1. With getPartitions false, Partitions is an empty
                    // list, not null.
                    diskDrives.Add(new DiskDriveModel()
                        {
                            Caption = drv["Caption"].ToString(),
                            DeviceID = drv["DeviceID"].ToString(),
                            Model = drv["Model"].ToString(),
                            PNPDeviceID = drv["PNPDeviceID"].ToString(),
                            SerialNumber = drv["SerialNumber"]?.ToString(),
                            Partitions = getPartitions ? DiskPartitionModel.GetDiskPartitions(drv["DeviceID"].ToString().Replace("\\", "\\\\")) : new List<DiskPartitionModel>()
                        }
                    );
                }
            }

            return diskDrives;
        }

        public static async Task<List<DiskDriveModel>> GetDiskDrivesAsync(bool getPartitions = true)
        {
            return await Task.Run(() =>
            {
                return GetDiskDrives(getPartitions);
            });
        }

        /// <summary>
        /// An empty serialNumber never matches, because the drive's own serial must be non-empty; a
        /// disk listed without partitions fails the Count check.
        /// </summary>
        public static bool IsAssociatedDrive(DiskDriveModel drive, string serialNumber)
        {
            return
                !string.IsNullOrEmpty(drive.SerialNumber) &&
                drive.SerialNumber == serialNumber &&
                drive.Partitions.Count == 1 &&
                drive.Partitions[0].LogicalDrives.Count == 1 &&
                !string.IsNullOrEmpty(drive.Partitions[0].LogicalDrives[0].DeviceID);
        }

        /// <summary>
        /// Returns the first matching disk in list order; drive is null when none matches.
        /// </summary>
        public static bool GetAssociatedDrive(List<DiskDriveModel> driveList, string serialNumber, out DiskDriveModel drive)
        {
            foreach (DiskDriveModel driveInList in driveList)
            {
                if (IsAssociatedDrive(driveInList, serialNumber))
                {
                    drive = driveInList;
                    return true;
                }
            }

            drive = null;
            return false;
        }
    }
}
