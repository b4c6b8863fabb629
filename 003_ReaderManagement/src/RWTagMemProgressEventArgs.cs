/*
 * Progress data for a tag-memory row: whether it was read, its bytes and a status. Status alone
 * has a public setter, so a handler can change it.
 */
using System;

namespace ReaderManagement
{
    public class RWTagMemProgressEventArgs : EventArgs
    {
        

        public RWTagMemProgressEventArgs(int row, bool read, byte[] content, MemoryByteStatus status)
        {
            Row = row;
            Read = read;
            Content = content;
            Status = status;
        }

        public int Row { get; private set; }

        public bool Read { get; private set; }

        public byte[] Content { get; private set; }

        public MemoryByteStatus Status { get; set; }
    }
}
