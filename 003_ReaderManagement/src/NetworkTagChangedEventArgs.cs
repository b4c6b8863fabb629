using System;

namespace ReaderManagement
{
    /// <summary>
    /// Carries one tag change from NetworkManager to the GUI. Tag can be null when CreateTag found
    /// no entry for the uid.
    /// </summary>
    public class NetworkTagChangedEventArgs : EventArgs
    {
        public NetworkTagChangedEventArgs(TagListAction action, string rrIdent, RfidTag tag)
        {
            RRIdent = rrIdent;
            Action = action;
            Tag = tag;
        }

        /// <summary>
        /// Specifies whether the reason of this change (event) is a tag added, updated or removed.
        /// </summary>
        public TagListAction Action { get; private set; }

        /// <summary>
        /// Provides quick access to the RfidTag object concerned by this change
        /// without searching the whole tag list.
        /// </summary>
        public RfidTag Tag { get; private set; }

        /// <summary>
        /// Contains the identifier of the reader the tag belongs to.
        /// </summary>
        public string RRIdent { get; private set; }
    }
}
