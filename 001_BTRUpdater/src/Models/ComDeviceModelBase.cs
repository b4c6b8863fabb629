/*
 * Holds common state for a model that wraps one RFID reader: the reader, a busy flag that
 * subclasses set around requests, and the port name. The port name is copied once at construction
 * and also builds the log prefix.
 */
using BTRUpdater.MVVM;
using GarriRio.Interfaces;
using ReaderManagement;

namespace BTRUpdater.Models
{
    public abstract class ComDeviceModelBase : ModelBase, IComDevice
    {
        public ComDeviceModelBase(RfidReader device)
        {
            Device = device;
            IsBusy = false;
            PortName = device.PortName;
        }

        public RfidReader Device
        {
            get;
            protected set;
        }

        public bool IsBusy
        {
            get;
            protected set;
        }

        public string PortName
        {
            get;
            protected set;
        }

        internal string LogPrefix
        {
            get
            {
                return GetLogPrefix(PortName);
            }
        }

        /// <summary>
        /// Static, so a prefix can be built from a bare port name before any model exists; "COM3"
        /// gives "[COM3]".
        /// </summary>
        internal static string GetLogPrefix(string portName)
        {
            return $"[{portName}]";
        }
    }
}
