/*
 * Reports the end of a scan round: how many readers were found, whether the round was automatic,
 * and the automatic-add flag.
 */
using System;

namespace ReaderManagement
{
    public class ScanCompletedEventArgs : EventArgs
    {
        public ScanCompletedEventArgs(int readerCount, bool automaticScan, bool automaticAdd)
        {
            ReaderCount = readerCount;
            AutomaticScan = automaticScan;
            // Both LFManager calls pass true for automaticAdd.
            AutomaticAdd = automaticAdd;
        }

        public int ReaderCount { get; private set; }

        public bool AutomaticScan { get; private set; }

        public bool AutomaticAdd { get; private set; }

    }
}
