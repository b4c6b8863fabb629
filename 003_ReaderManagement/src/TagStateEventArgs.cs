/*
 * Event data holding a tag UID with an untyped state object and an optional info object.
 */
using System;

namespace ReaderManagement
{
    public class TagStateEventArgs : EventArgs
    {
        /// <summary>
        /// Info stays null when this overload is used.
        /// </summary>
        public TagStateEventArgs(string uid, Object state)
        {
            Uid = uid;
            State = state;
            Info = null;
        }
        public TagStateEventArgs(string uid, Object state, Object info)
        {
            Uid = uid;
            State = state;
            Info = info;
        }
        

		public string Uid { get; private set; }

        public Object State { get; private set; }
        public Object Info { get; private set; }
    }
}
