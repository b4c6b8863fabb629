/*
 * Turns the RfidReader's reader-information callbacks into a Task. Handlers are attached in the
 * constructor, SendRequestAsync starts the query and returns the task, and whichever callback
 * fires first completes it; Dispose detaches the handlers once the result is awaited.
 */
using System;
using System.Threading.Tasks;
using ReaderManagement;

namespace BTRUpdater.Models.DeviceRequests
{
    /// <summary>
    /// Result tuple: success flag, then serial number, firmware version, firmware build and
    /// firmware date.
    /// </summary>
    internal class GetDeviceInformationWrapper : RequestWrapperBase<Tuple<bool, string, string, string, string>>
    {
        #region Constructors

        public GetDeviceInformationWrapper(RfidReader device) : base(device)
        {
            device.getReaderInformationsSuccessful += Device_getReaderInformationsSuccessful;
            device.getReaderInformationsFailed += Device_getReaderInformationsFailed;
        }

        #endregion

        #region Methods

        public override void Dispose()
        {
            device.getReaderInformationsSuccessful -= Device_getReaderInformationsSuccessful;
            device.getReaderInformationsFailed -= Device_getReaderInformationsFailed;
        }

        public Task<Tuple<bool, string, string, string, string>> SendRequestAsync()
        {
            device.UpdateReaderInformations();
            return tcs.Task;
        }

        #endregion

        #region EventCallbacks

        private void Device_getReaderInformationsSuccessful(object sender, EventArgs e)
        {
            var infos = (sender as RfidReader).Infos;

            if (infos == null)
            {
                // A success event without Infos counts as failure.
                tcs.TrySetResult(new Tuple<bool, string, string, string, string>(false, null, null, null, null));
                return;
            }

            // Missing fields become empty strings, so callers see null only on failure.
            tcs.TrySetResult(new Tuple<bool, string, string, string, string>(
                true,
                infos.SerialNumber ?? "",
                infos.FirmwareVersion ?? "",
                infos.FirmwareBuild ?? "",
                infos.FirmwareDate ?? ""));
        }

        private void Device_getReaderInformationsFailed(object sender, EventArgs e)
        {
            // TrySetResult ignores any callback after the first, so a late event cannot throw.
            tcs.TrySetResult(new Tuple<bool, string, string, string, string>(false, null, null, null, null));
        }

        #endregion
    }
}
