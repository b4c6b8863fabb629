/*
 * Event data carrying a tag's UID together with its memory as a string and as a two-dimensional
 * byte array.
 */
using System;

namespace ReaderManagement
{
    public class TagMemoryChangedEventArgs : EventArgs
    {
      
        public TagMemoryChangedEventArgs(string uid, string memoryString, byte[,] memoryArray)
        {
            Uid = uid;
            MemoryString = memoryString;
            MemoryArray = memoryArray;
        }

        public string Uid { get; private set; }

        public string MemoryString { get; private set; }

        public byte[,] MemoryArray { get; private set; }
    }
}
