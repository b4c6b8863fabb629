/*
 * Event data pairing a reader object with the list action that was applied to it.
 */
using System;

namespace ReaderManagement
{
    public class ScemtecReaderListChangedEventArgs
    {

       
        public ScemtecReaderListChangedEventArgs(ScemtecReader reader, ReaderListAction action)
        {
            Reader = reader;
            Action = action;
        }

        public ScemtecReader Reader { get; private set; }

        public ReaderListAction Action { get; private set; }
        
    }
}
