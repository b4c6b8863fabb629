/*
 * Progress data naming a tag-memory row and whether the operation on it is a read.
 */
using System;

namespace ReaderManagement
{
    public class ReadWriteTagMemProgressEventArgs : EventArgs
    {
      

        public ReadWriteTagMemProgressEventArgs(int row, bool read)
        {
            Row = row;
            Read = read;
        }

        public int Row { get; private set; }

        public bool Read { get; private set; }
    }
}
