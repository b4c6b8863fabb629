/*
 * Event data carrying a single integer Value, fixed at construction.
 */
using System;

namespace ReaderManagement
{
    public class IntegerEventArgs : EventArgs
    {
        public IntegerEventArgs(int value)
        {
            Value = value;
        }

        public int Value { get; private set; }
    }
}
