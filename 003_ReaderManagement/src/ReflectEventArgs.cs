/*
 * Outcome of a reflect request: a success flag, the answer text and the retry count.
 */
using System;

namespace ReaderManagement
{
    public class ReflectEventArgs : EventArgs
    {
        public ReflectEventArgs(bool success, String answer, short retries)
        {
            Success = success;
            Answer = answer;
            Retries = retries;
        }
        /// <summary>
        /// The shorter constructors set Retries to -1, and this one also sets Answer to "", so
        /// Answer is never null here.
        /// </summary>
        public ReflectEventArgs(bool success)
        {
            Success = success;
            Answer = "";
            Retries = -1;
        }
        public ReflectEventArgs(bool success,String answer)
        {
            Success = success;
            Answer = answer;
            Retries = -1;
        }
        public bool Success { get; private set; }

        public String Answer { get; private set; }

        public short Retries { get; private set; }
    }
}
