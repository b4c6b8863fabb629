/*
 * Sends requests to one RFID reader and logs their outcome. Each operation wraps the shared reader
 * in a request object, awaits it and disposes it. Log messages carry the port-name prefix from the
 * base class.
 */
using BTRUpdater.Models.DeviceRequests;
using BTRUpdater.Models.Log;
using GarriRio.Interfaces;
using ReaderManagement;
using System;
using System.Threading.Tasks;

namespace BTRUpdater.Models
{
    public class BTRDeviceModel : ComDeviceModelBase, IComDeviceBTR
    {
        public BTRDeviceModel(RfidReader device) : base(device)
        {
        }

        /// <summary>
        /// Item1 of the returned tuple is the success flag that selects the log message; the other
        /// four strings are passed through unchanged. IsBusy is set for the duration of the
        /// request.
        /// </summary>
        public async Task<Tuple<bool, string, string, string, string>> GetDeviceInformationAsync()
        {
            IsBusy = true;

            LogModel.Instance.AddMessage("LogMsgGetDeviceInformationStart", LogPrefix);
            Tuple<bool, string, string, string, string> deviceData = null;
            using (GetDeviceInformationWrapper request = new GetDeviceInformationWrapper(Device))
            {
                deviceData = await request.SendRequestAsync();
            }

            if (deviceData.Item1)
            {
                LogModel.Instance.AddMessage("LogMsgGetDeviceInformationOk", LogPrefix);
            }
            else
            {
                LogModel.Instance.AddMessage("LogMsgGetDeviceInformationError", LogPrefix);
            }

            IsBusy = false;

            return deviceData;
        }

        public async Task<bool> RebootDeviceAsync(int timeout)
        {
            using (RebootDeviceWrapper request = new RebootDeviceWrapper(Device))
            {
                // Example: with timeout 3000 the wait lasts up to 10000 ms, and with timeout 15000
                // it lasts up to 15000 ms before the method returns false.
                var task = request.SendRequestAsync(timeout);

                // A 10-second cap, or the timeout passed to the request when that is longer; on
                // expiry the wrapper is disposed. Completion counts as success whatever the task's
                // result.
                var completed = await Task.WhenAny(task, Task.Delay(Math.Max(timeout, 10000)));

                if (completed == task)
                {
                    LogModel.Instance.AddMessage("LogMsgRestartOk", LogPrefix);
                    return true;
                }
                else
                {
                    LogModel.Instance.AddMessage("LogMsgRestartError", LogPrefix);
                    return false;
                }
            }
        }
    }
}
