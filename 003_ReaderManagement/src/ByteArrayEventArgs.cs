/*
 * Event data carrying one byte array, exposed as Msg with no copying.
 */
using System;

namespace ReaderManagement
{
    public class ByteArrayEventArgs : EventArgs
    {
        public ByteArrayEventArgs(byte[] msg)
        {
            Msg = msg;
        }

        public byte[] Msg { get; private set; }
    }
}
