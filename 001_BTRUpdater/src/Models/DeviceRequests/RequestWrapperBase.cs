/*
 * Base for request wrappers that share a device and one TaskCompletionSource; subclasses attach
 * device events that complete it.
 */
using System;
using System.Threading.Tasks;
using ReaderManagement;

namespace BTRUpdater.Models.DeviceRequests
{
    /// <summary>
    /// Conversion of the callback functions from ReaderManagement.RfidReader into an awaitable function
    /// </summary>
    internal abstract class RequestWrapperBase<T> : IDisposable
    {
        #region Fields

        protected readonly RfidReader device;
        protected readonly TaskCompletionSource<T> tcs;

        #endregion

        #region Constructors

        public RequestWrapperBase(RfidReader device)
        {
            this.device = device;
            // One source per instance, so each wrapper serves a single request; a second send
            // returns the already completed task.
            tcs = new TaskCompletionSource<T>();
        }

        #endregion

        #region Methods

        public abstract void Dispose();

        #endregion
    }
}
