// Stand-in for Windows' service control (System.ServiceProcess), for Mono, where the framework's
// ServiceController throws NotImplementedException: only the members NetworkManager calls. The
// installed services and their status are the lines of the file named by the environment
// variable SERVICES, one service a line: name;Status (Status as in ServiceControllerStatus).
// Start and Stop write the new status to that file; Status is read again on Refresh.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        private static readonly object fileLock = new object();

        public ServiceController(string name)
        {
            ServiceName = name;
            Refresh();
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status { get; private set; }

        private static string[][] ReadServices()
        {
            return File.ReadAllLines(Environment.GetEnvironmentVariable("SERVICES"))
                .Where(line => line.Contains(';'))
                .Select(line => line.Split(';'))
                .ToArray();
        }

        public static ServiceController[] GetServices()
        {
            lock (fileLock)
            {
                return ReadServices().Select(service => new ServiceController(service[0])).ToArray();
            }
        }

        public void Refresh()
        {
            lock (fileLock)
            {
                string[] service = ReadServices().FirstOrDefault(s => s[0] == ServiceName);
                if (service == null)
                {
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                }
                Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), service[1].Trim());
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            lock (fileLock)
            {
                string file = Environment.GetEnvironmentVariable("SERVICES");
                File.WriteAllLines(file, File.ReadAllLines(file)
                    .Select(line => line.Split(';')[0] == ServiceName ? ServiceName + ";" + status : line));
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
            }
        }
    }
}
