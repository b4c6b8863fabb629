/*
 * Event data carrying one message string as Msg.
 */
using System;

namespace ReaderManagement
{
    public class StringEventArgs : EventArgs
    {
        public StringEventArgs(String msg)
        {
            Msg = msg;
        }

        public string Msg { get; private set; }
    }
}
