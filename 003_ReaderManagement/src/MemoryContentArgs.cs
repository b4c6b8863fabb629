/*
 * Request event data holding a tag UID, a position and a content byte array, which only code in
 * this assembly can set.
 */
using System;

namespace ReaderManagement
{
    public class MemoryContentArgs : RequestEventArgs
    {
        public string Uid { get; internal set; }

        public Int32 Position { get; internal set; }

        public byte[] Content { get; internal set; }

        public MemoryContentArgs()
            : base()
        { }
    }
}
