/*
 * Tag system information: UID, block count and size, and three identifier strings, all settable
 * and cloneable.
 */
using System;

namespace ReaderManagement
{
    public class TagSystemInformation : ICloneable
    {
        /// <summary>
        /// Counts start at -1 and strings at null until they are set.
        /// </summary>
        public TagSystemInformation()
        {
            Uid = null;
            BlockCount = -1;
            BlockSize = -1;
            DataStorageFormatIdentifier = null;
            ApplicationFieldIdentifier = null;
            ManufacturerData = null;
        }
        public String Uid { get; set; }
        public Int16 BlockCount { get; set; }
        public Int16 BlockSize { get; set; }
        public String DataStorageFormatIdentifier { get; set; }
        public String ApplicationFieldIdentifier { get; set; }
        public String ManufacturerData { get; set; }

        /// <summary>
        /// The memberwise copy is independent of the original because the strings are immutable and
        /// the counts are values.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
