/*
 * Event data carrying a list of HIDReader objects; the caller's list is stored as is.
 */
using System;
using System.Collections.Generic;

namespace ReaderManagement
{
    public class HIDReaderEventArgs : EventArgs
    {
        public HIDReaderEventArgs(List<HIDReader> readerList)
        {
            ReaderList = readerList;
        }

        public List<HIDReader> ReaderList { get; private set; }
    }
}
