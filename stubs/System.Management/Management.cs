// Stand-in for Windows' System.Management (WMI), used when not building on Windows: only the
// members GarriRio and BTRUpdater call. The disks are the lines of the file named by the
// environment variable WMI_DRIVES, one disk a line: serial number;drive name. Each disk has one
// partition with one logical drive. ManagementEventWatcher raises Win32_VolumeChangeEvent with
// EventType 3 when a drive name leaves that file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException in this stub, where
            // System.Management throws ManagementException.
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public List<ManagementBaseObject>.Enumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class WqlObjectQuery
    {
        public WqlObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    public class WqlEventQuery : WqlObjectQuery
    {
        public WqlEventQuery(string query) : base(query)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectSearcher(WqlObjectQuery query) : this(query.QueryString)
        {
        }

        internal static List<string[]> ReadDrives()
        {
            List<string[]> drives = new List<string[]>();
            string file = Environment.GetEnvironmentVariable("WMI_DRIVES");
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Contains(";"))
                    {
                        drives.Add(line.Split(';'));
                    }
                }
            }
            return drives;
        }

        public ManagementObjectCollection Get()
        {
            List<string[]> drives = ReadDrives();
            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            // Only a SELECT from Win32_DiskDrive and the two ASSOCIATORS OF queries with these
            // AssocClass names give results here, and the SELECT always gives all five properties
            // whatever it names; any other query gives an empty collection, while
            // System.Management runs any valid WQL query.
            Match associated = Regex.Match(query, "^ASSOCIATORS OF \\{(\\w+)\\.DeviceID=\"(.*)\"\\} WHERE AssocClass = (\\w+)$");

            for (int i = 0; i < drives.Count; i++)
            {
                string disk = "\\\\.\\PHYSICALDRIVE" + i;
                string partition = "Disk #" + i + ", Partition #0";
                if (query.StartsWith("SELECT ") && query.EndsWith(" FROM Win32_DiskDrive"))
                {
                    result.Add(new ManagementObject(new Dictionary<string, object>
                    {
                        { "Caption", "USB Disk " + i }, { "DeviceID", disk }, { "Model", "USB Disk" },
                        { "PNPDeviceID", "USBSTOR\\DISK\\" + drives[i][0] }, { "SerialNumber", drives[i][0] }
                    }));
                }
                else if (associated.Success && associated.Groups[3].Value == "Win32_DiskDriveToDiskPartition" &&
                    associated.Groups[2].Value.Replace("\\\\", "\\") == disk)
                {
                    result.Add(new ManagementObject(new Dictionary<string, object> { { "DeviceID", partition } }));
                }
                else if (associated.Success && associated.Groups[3].Value == "Win32_LogicalDiskToPartition" &&
                    associated.Groups[2].Value == partition)
                {
                    result.Add(new ManagementObject(new Dictionary<string, object> { { "DeviceID", drives[i][1] } }));
                }
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose()
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private volatile bool running;

        /// <summary>
        /// The query is ignored in this stub, unlike System.Management, whose watcher raises the
        /// events the query selects.
        /// </summary>
        public ManagementEventWatcher(WqlEventQuery query)
        {
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            running = true;
            new Thread(Watch) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            running = false;
        }

        private static HashSet<string> DriveNames()
        {
            HashSet<string> names = new HashSet<string>();
            foreach (string[] drive in ManagementObjectSearcher.ReadDrives())
            {
                names.Add(drive[1]);
            }
            return names;
        }

        private void Watch()
        {
            HashSet<string> known = DriveNames();
            while (running)
            {
                Thread.Sleep(100);
                HashSet<string> now = DriveNames();
                foreach (string name in known)
                {
                    if (!now.Contains(name) && running)
                    {
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(new Dictionary<string, object>
                        {
                            { "EventType", (ushort)3 }, { "DriveName", name }
                        })));
                    }
                }
                known = now;
            }
        }
    }
}
