/*
 * An antenna number with two RSSI readings, cloneable and ordered by antenna number.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;

namespace ReaderManagement
{
    public class RfidAntenna : ICloneable, IComparable<RfidAntenna>
    {
        public Int32 AntennaNumber { get; set; }

        public short RssiValue1 { get; set; }

        public short RssiValue2 { get; set; }

        public RfidAntenna(int antennaNumber, short rssiValue1, short rssiValue2)
        {
            this.AntennaNumber = antennaNumber;
            this.RssiValue1 = rssiValue1;
            this.RssiValue2 = rssiValue2;
        }

        /// <summary>
        /// Every field is a value type, so this memberwise copy is fully independent of the
        /// original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Sorting therefore ignores the RSSI values; passing null throws a NullReferenceException.
        /// </summary>
        public int CompareTo(RfidAntenna other)
        {
            return this.AntennaNumber.CompareTo(other.AntennaNumber);
        }
    }
}
