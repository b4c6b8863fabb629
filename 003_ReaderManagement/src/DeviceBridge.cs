using System;
using System.Linq;

namespace ReaderManagement
{
    /// <summary>
    /// Holds one bridge's settings as raw strings. Each property reads and writes under a lock, so
    /// the UI and the device communication thread can share one instance.
    /// </summary>
    public class DeviceBridge : ICloneable
    {
        // needs for all devices
        private string serialNumber = "";
        /// <summary>
        /// Each field must start non-null, because its getter and setter lock on the field's
        /// current value, and locking on null throws.
        /// </summary>
        private string ip = "";
        private string hwRevision = "";
        private string swRevision = "";
        private string fwRevision = "";

        /// <summary>
        /// These values are kept as text with no parsing or range check. For example,
        /// RfidReaderCount stays a string, so callers must parse it themselves.
        /// </summary>
        private string display = "";
        private string leds = "";
        private string rfidReaderCount = "";
        private string retryCounter = "";
        private string snmpPort = "";
        private string snmpVersion = "";
        private string startup = "";
        private string valid = "";

        // implement constructor 
        public DeviceBridge()
        {
        }
        /// <summary>
        /// The getter copies the reference inside the lock. The returned string cannot change
        /// later, since strings are immutable.
        /// </summary>
        public string SerialNumber
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (serialNumber) { tmp = serialNumber; } return tmp; }
            // The lock is taken on the old value, not on value. A null value is stored, but the
            // next get or set of this property then throws ArgumentNullException.
            set { lock (serialNumber) { serialNumber = value; } }
        }
        public string IP
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (ip) { tmp = ip; } return tmp; }
            set { lock (ip) { ip = value; } }
        }
        public string HwRevision
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (hwRevision) { tmp = hwRevision; } return tmp; }
            set { lock (hwRevision) { hwRevision = value; } }
        }
        public string SwRevision
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (swRevision) { tmp = swRevision; } return tmp; }
            set { lock (swRevision) { swRevision = value; } }
        }
        public string FwRevision
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (fwRevision) { tmp = fwRevision; } return tmp; }
            set { lock (fwRevision) { fwRevision = value; } }
        }
     
     
       public string Display
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (display) { tmp = display; } return tmp; }
            set { lock (display) { display = value; } }
        }
        public string Leds
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (leds) { tmp = leds; } return tmp; }
            set { lock (leds) { leds = value; } }
        }
        public string RfidReaderCount
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (rfidReaderCount) { tmp = rfidReaderCount; } return tmp; }
            set { lock (rfidReaderCount) { rfidReaderCount = value; } }
        }
        public string RetryCounter
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (retryCounter) { tmp = retryCounter; } return tmp; }
            set { lock (retryCounter) { retryCounter = value; } }
        }
        public string SnmpPort
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (snmpPort) { tmp = snmpPort; } return tmp; }
            set { lock (snmpPort) { snmpPort = value; } }
        }
        public string SnmpVersion
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (snmpVersion) { tmp = snmpVersion; } return tmp; }
            set { lock (snmpVersion) { snmpVersion = value; } }
        }
        public string Startup
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (startup) { tmp = startup; } return tmp; }
            set { lock (startup) { startup = value; } }
        }
        public string Valid
        {
            // make this threadsafe because this is read and written from the 
            // UI and device communication thread
            get { string tmp; lock (valid) { tmp = valid; } return tmp; }
            set { lock (valid) { valid = value; } }
        }

        // method for cloning the DeviceBridge
        public object Clone()
        {
            // memberwise clone does a shallow copy, thats no problem because we are 
            // only using immutable strings
            return this.MemberwiseClone();
        }
    } // class
} // namespace
