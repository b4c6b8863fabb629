/*
 * Event data pairing a reader object with the list action that was applied to it.
 */
using System;

namespace ReaderManagement
{
    public class SelretecReaderListChangedEventArgs
    {


        public SelretecReaderListChangedEventArgs(SelretecReader reader, ReaderListAction action)
        {
            Reader = reader;
            Action = action;
        }

        public SelretecReader Reader { get; private set; }

        public ReaderListAction Action { get; private set; }

    }
}
