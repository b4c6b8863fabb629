/*
 * Event data pairing one antenna number with its LED state value; neither property can change
 * after construction.
 */
using System;

namespace ReaderManagement
{
    public class LEDStateSingleEventArgs : EventArgs
    {        
        public LEDStateSingleEventArgs(int antenna, short state)
        {
            Antenna = antenna;

            State = state;
        }

        public int Antenna { get; private set; }

        public short State { get; private set; }
    }
}
