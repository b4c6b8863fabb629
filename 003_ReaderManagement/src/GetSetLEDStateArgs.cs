/*
 * Event data that records an antenna number, an LED state value and a retry count, each fixed when
 * the object is constructed.
 */
using System;

namespace ReaderManagement
{
    public class GetSetLEDStateArgs : EventArgs
    {
        public GetSetLEDStateArgs(int antenna, short state, short retries)
        {
            Antenna = antenna;
            State = state;
            Retries = retries;
        }

        public int Antenna { get; private set; }

        public short State { get; private set; }

        public short Retries { get; private set; }


    }
}
