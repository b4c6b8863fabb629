/*
 * Result of reading one register: a success flag, the register number and the content byte, all
 * read-only after construction.
 */
using System;

namespace ReaderManagement
{
    public class ReadRegisterEventArgs : EventArgs
    {
        public ReadRegisterEventArgs(bool success, byte register, byte content)
        {
            Success = success;
            Register = register;
            Content = content;
        }

        public bool Success { get; private set; }

        public byte Register { get; private set; }

        public byte Content { get; private set; }
    }
}
