/*
 * Event data holding the LED states of a reader as a single string.
 */
using System;

namespace ReaderManagement
{
    public class LEDStatesEventArgs : EventArgs
    {
        public LEDStatesEventArgs(string states)
        {
            States = states;
        }

        public string States { get; private set; }
    }
}
