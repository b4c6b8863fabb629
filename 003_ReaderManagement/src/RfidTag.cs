using System;
using System.Collections.Generic;

namespace ReaderManagement
{
    /// <summary>
    ///   The Rfid tag class contains all important information about a read rfid tag. 
    ///   Like the uid of the connected transponder, the connected rfid antennas or the transponder memory 
    ///   it contains.
    /// </summary>
    public class RfidTag
    {
        #region constructors
        public RfidTag(string uid, RfidAntenna antenna)
        {
            Uid = uid;
            AntennaList = new List<RfidAntenna>();
            AntennaList.Add(antenna);
            TagMemory = null;
            // 15 is the RSSI resolution every constructor assigns.
            RssiResolution = 15;
            FirstSeen = DateTime.Now;
            LastUpdate = FirstSeen;
            Type = "";
        }

        public RfidTag(string uid, List<RfidAntenna> antennaList)
        {
            Uid = uid;
            AntennaList = antennaList;
            TagMemory = null;
            RssiResolution = 15;
            FirstSeen = DateTime.Now;
            LastUpdate = FirstSeen;
            Type = "";
        } 
        
        public RfidTag(string uid, List<RfidAntenna> antennaList, DateTime firstSeen, DateTime lastUpdate)
        {
            Uid = uid;
            AntennaList = antennaList;
            TagMemory = null;
            RssiResolution = 15;
            FirstSeen = firstSeen;
            LastUpdate = lastUpdate; 
            Type = "";
        }

        public RfidTag(string uid, List<RfidAntenna> antennaList, DateTime firstSeen, DateTime lastUpdate, string type, int temperature)
        {
            Uid = uid;
            AntennaList = antennaList;
            TagMemory = null;
            RssiResolution = 15;
            FirstSeen = firstSeen;
            LastUpdate = lastUpdate;
            Type = type;
            Temperature = temperature;
        } 

        public RfidTag(string uid, RfidAntenna antenna, byte[,] tagMemory)
        {
            Uid = uid;
            AntennaList = new List<RfidAntenna>();
            AntennaList.Add(antenna);
            TagMemory = tagMemory;
            RssiResolution = 15;
            FirstSeen = DateTime.Now;
            LastUpdate = FirstSeen;
            Type = "";
        }

        public RfidTag(string uid, RfidAntenna antenna, byte[,] tagMemory, DateTime firstSeen, DateTime lastUpdate)
        {
            Uid = uid;
            AntennaList = new List<RfidAntenna>();
            AntennaList.Add(antenna);
            TagMemory = tagMemory;
            RssiResolution = 15;
            FirstSeen = firstSeen;
            LastUpdate = lastUpdate;
            Type = "";
        }

        public RfidTag(string uid, RfidAntenna antenna, byte[,] tagMemory, DateTime firstSeen, DateTime lastUpdate, string type)
        {
            Uid = uid;
            AntennaList = new List<RfidAntenna>();
            AntennaList.Add(antenna);
            TagMemory = tagMemory;
            RssiResolution = 15;
            FirstSeen = firstSeen;
            LastUpdate = lastUpdate;
            Type = type;
        }

        public RfidTag(string uid, RfidAntenna antenna, string tagMemoryString, int blockCount)
        {
            Uid = uid;
            AntennaList = new List<RfidAntenna>();
            AntennaList.Add(antenna);
            RssiResolution = 15;
            FirstSeen = DateTime.Now;
            LastUpdate = FirstSeen;
            Type = "";

            // blockCount is used as the size of the second dimension here, which differs from
            // ConvertToMemoryArray. A last row that the characters do not fill is padded with 0.
            // For example, 10 characters with 4 gives a 3 x 4 array whose last 2 bytes are 0.
            if (tagMemoryString != null && blockCount > 0)
            {
                int blockCount2 = (tagMemoryString.Length + blockCount - 1) / blockCount;
                TagMemory = new byte[blockCount2, blockCount];
            }
            else
            {
                TagMemory = null;
                return;
            }

            for (int i = 0; i < TagMemory.GetLength(0); i++)
            {
                for (int j = 0; j < TagMemory.GetLength(1); j++)
                {
                    try
                    {
                        // Characters above 255 make Convert.ToByte throw, and they are stored as
                        // 0, as are the positions past the end of the string.
                        TagMemory[i, j] = Convert.ToByte(tagMemoryString[i * TagMemory.GetLength(1) + j]);
                    }
                    catch (Exception)
                    {
                        TagMemory[i, j] = 0;
                        continue;
                    }
                }
            }
        }

        public RfidTag(string uid, RfidAntenna antenna, string tagMemoryString, int blockCount, string type, int temperature)
        {
            Uid = uid;
            AntennaList = new List<RfidAntenna>();
            AntennaList.Add(antenna);
            RssiResolution = 15;
            FirstSeen = DateTime.Now;
            LastUpdate = FirstSeen;
            Type = type;
            SetTagMemory(tagMemoryString, blockCount);
            Temperature = temperature;
        }

        public RfidTag(string uid, List<RfidAntenna> antennaList, byte[,] tagMemory)
        {
            Uid = uid;
            AntennaList = antennaList;
            TagMemory = tagMemory;
            RssiResolution = 15;
            FirstSeen = DateTime.Now;
            LastUpdate = FirstSeen;
            Type = "";
        }

        public RfidTag(string uid, List<RfidAntenna> antennaList, byte[,] tagMemory, DateTime firstSeen, DateTime lastUpdate)
        {
            Uid = uid;
            AntennaList = antennaList;
            TagMemory = tagMemory;
            RssiResolution = 15;
            FirstSeen = firstSeen;
            LastUpdate = lastUpdate;
            Type = "";
        }     
      
        public RfidTag(string uid, List<RfidAntenna> antennaList, byte[,] tagMemory, DateTime firstSeen, DateTime lastUpdate, string type, int temperature)
        {
            Uid = uid;
            AntennaList = antennaList;
            TagMemory = tagMemory;
            RssiResolution = 15;
            FirstSeen = firstSeen;
            LastUpdate = lastUpdate;
            Type = type;
            Temperature = temperature;
        }        
        #endregion

        #region methods
        /// <summary>
        /// Returns false when an antenna with the same number already has identical RSSI values. A
        /// changed antenna replaces the old one in place. A new antenna is appended and the list is
        /// sorted, which needs RfidAntenna to be comparable.
        /// </summary>
        public bool AddAntenna(RfidAntenna antenna)
        {
            for (int i = 0; i < this.AntennaList.Count; i++)
            {
                if (this.AntennaList[i].AntennaNumber == antenna.AntennaNumber)
                {
                    if (this.AntennaList[i].RssiValue1 == antenna.RssiValue1 && this.AntennaList[i].RssiValue2 == antenna.RssiValue2)
                    {
                        return false;
                    }
                    else
                    {
                        this.AntennaList[i] = antenna;
                        this.LastUpdate = DateTime.Now;
                        return true;
                    }
                }
            }
            this.AntennaList.Add(antenna);
            this.AntennaList.Sort();
            this.LastUpdate = DateTime.Now;
            return true;
        }

        public bool UpdateTemperature(int temp)
        {
            if (this.Temperature == temp)
            {
                return false;
            }
            else
            {
                Temperature = temp;
                return true;
            }
        }

        public void RemoveAntenna(int antennaNumber)
        {
            for (int i = 0; i < this.AntennaList.Count; i++)
            {
                if (this.AntennaList[i].AntennaNumber == antennaNumber)
                {
                    this.AntennaList.RemoveAt(i);
                    this.LastUpdate = DateTime.Now;
                    break;
                }
            }
        }

        /// <summary>
        ///   Creates a copy of the current rfid tag object.
        /// </summary>
        /// <returns>A deep copy of the current rfid tag object.</returns>
        public object Clone()
        {
            List<RfidAntenna> newList = new List<RfidAntenna>();
            foreach (RfidAntenna rfidAntenna in this.AntennaList)
            {
                newList.Add(rfidAntenna.Clone() as RfidAntenna);
            }
            if (this.TagMemory == null)
            {
                // The copy keeps the original timestamps, type and temperature. It does not keep
                // RssiResolution, which goes back to 15.
                return new RfidTag(this.Uid, newList, this.FirstSeen, this.LastUpdate, this.Type, this.Temperature);
            }
            else
            {
                return new RfidTag(this.Uid, newList, this.TagMemory.Clone() as byte[,], this.FirstSeen, this.LastUpdate, this.Type, this.Temperature);
            }
        }

        public void SetTagMemory(string tagMemoryString, int blockSize)
        {
            this.TagMemory = RfidTag.ConvertToMemoryArray(tagMemoryString, blockSize);
        }

        /// <summary>
        ///   This method tries to convert a given memory string into a tag memory byte array.
        ///   It uses the chosen block size to create a byte array.
        /// </summary>
        /// <param name="memory">The string which should be converted.</param>
        /// <param name="blockSize">The block size of the tag.</param>
        /// <returns>The converted byte array or null on error.</returns>
        public static byte[,] ConvertToMemoryArray(string memory, int blockSize)
        {
            if (memory == null || blockSize <= 0)
            {
                return null;
            }

            // Rounds up, so a partial last block is padded with zeros. For example, 10 characters
            // with block size 4 gives 3 blocks, and the last 2 bytes are 0.
            int blockCount = ((memory.Length + blockSize - 1) / blockSize);
            byte[,] memoryArray = new byte[blockCount, blockSize];

            for (int i = 0; i < memoryArray.GetLength(0); i++)
            {
                for (int j = 0; j < memoryArray.GetLength(1); j++)
                {
                    if (i * memoryArray.GetLength(1) + j >= memory.Length)
                    {
                        memoryArray[i, j] = 0;
                        continue;
                    }
                    try
                    {
                        // Characters above 255 become 0, the same as padding.
                        memoryArray[i, j] = Convert.ToByte(memory[i * memoryArray.GetLength(1) + j]);
                    }
                    catch (Exception)
                    {
                        memoryArray[i, j] = 0;
                        continue;
                    }
                }
            }
            return memoryArray;
        }
        #endregion 

        #region properties
        /// <summary>
        ///   Returns the transponder memory as string.
        /// </summary>
        public string MemString
        {
            get
            {
                // A null memory is shown as "Unknown". Zero bytes are skipped, so padding and
                // unconvertible characters disappear from the text.
                if (TagMemory == null)
                {
                    return "Unknown";
                }
                string str = "";
                for (int i = 0; i < TagMemory.GetLength(0); i++)
                {
                    for (int j = 0; j < TagMemory.GetLength(1); j++)
                    {
                        try
                        {
                            if (TagMemory[i, j] != 0)
                            {
                                str = str + (char)TagMemory[i, j];
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                }
                return str;
            }
        }

        /// <summary>
        ///   Read only property for the transponder uid.
        /// </summary>
        public string Uid
        {
            get;
            private set;
        }

        /// <summary>
        ///   Read only property for the connected antennas.
        /// </summary>
        public List<RfidAntenna> AntennaList
        {
            get;
            private set;
        }

        /// <summary>
        ///   Property for the transponder memory.
        /// </summary>
        public byte[,] TagMemory
        {
            get;
            set;
        }
        /// <summary>
        ///   Returns the rssi resolution used by the reader.
        /// </summary>
        public int RssiResolution
        {
            get;
            set;
        }

        /// <summary>
        ///   Returns the time when the tag was first found by the module.
        /// </summary>
        public DateTime FirstSeen
        {
            get;
            private set;
        }

        /// <summary>
        ///   Returns the time when the tag was last updated by the module.
        /// </summary>
        public DateTime LastUpdate
        {
            get;
            private set;
        }

        /// <summary>
        ///   Returns the type of the tag. 
        /// </summary>
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        ///   Returns the temperature of the tag updated by the last read multisample process.
        /// </summary>
        public int Temperature
        {
            get;
            private set;
        }
        #endregion
    }
}
