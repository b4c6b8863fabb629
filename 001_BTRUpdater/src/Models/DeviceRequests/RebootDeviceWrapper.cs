/*
 * Wraps the RfidReader reset in a Task: SendRequestAsync calls ResetReader with the given timeout
 * and returns a task that completes with true when the device raises readerResetSuccessful.
 */
using System;
using System.Threading.Tasks;
using ReaderManagement;

namespace BTRUpdater.Models.DeviceRequests
{
    internal class RebootDeviceWrapper : RequestWrapperBase<bool>
    {
        #region Constructors

        public RebootDeviceWrapper(RfidReader device) : base(device)
        {
            device.readerResetSuccessful += Device_readerResetSuccessful;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Detaches the handler so the device no longer references this wrapper.
        /// </summary>
        public override void Dispose()
        {
            device.readerResetSuccessful -= Device_readerResetSuccessful;
        }
        
        public Task<bool> SendRequestAsync(int timeout)
        {
            device.ResetReader(timeout);
            return tcs.Task;
        }

        #endregion

        #region EventCallbacks

        private void Device_readerResetSuccessful(object sender, EventArgs e)
        {
            tcs.TrySetResult(true);
        }

        #endregion
    }
}
