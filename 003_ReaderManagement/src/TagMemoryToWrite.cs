/*
 * Memory image to write to a tag, with a request flag and, optionally, the blocks to lock and the
 * tag's UID.
 */
using System;

namespace ReaderManagement
{
    public class TagMemoryToWrite
    {
        /// <summary>
        /// This overload leaves BlocksToLock and uniqueIdentifier null.
        /// </summary>
        public TagMemoryToWrite(byte[,] newTagMemory, bool requestFlag)
        {
            NewTagMemory = newTagMemory;
            RequestFlag = requestFlag;
        }
        //true means to lock memory!
        public TagMemoryToWrite(byte[,] newTagMemory, bool requestFlag, bool[] blocksToLock, String uid)
        {
            NewTagMemory = newTagMemory;
            BlocksToLock = blocksToLock;
            RequestFlag = requestFlag;
            uniqueIdentifier = uid;
        }
        /// <summary>
        /// All properties are settable, so callers can fill in or change them after construction.
        /// </summary>
        public byte[,] NewTagMemory { get; set; }
        public bool[] BlocksToLock { get; set; }
        public bool RequestFlag { get; set; }
        public String uniqueIdentifier { get; set; }
    }
}
