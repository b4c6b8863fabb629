/*
 * Event data naming a tag and the tag-list action applied to it.
 */
using System;

namespace ReaderManagement
{
    public class TagChangedEventArgs : EventArgs
    {
        public TagChangedEventArgs(TagListAction action, RfidTag tag)
        {
            this.Action = action;
            this.Tag = tag;
        }

        public TagListAction Action { get; private set; }

        public RfidTag Tag { get; private set; }
    }
}
