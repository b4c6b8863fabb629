/*
 * Event data for a change in the reader list, identified by port name, with the action and a flag
 * for local readers.
 */
using System;

namespace ReaderManagement
{
    public class ReaderListChangedEventArgs
    {
        private String portName_;
        private ReaderListAction action_;
        /// <summary>
        /// Fixed at construction and exposed only through the read-only properties below.
        /// </summary>
        private bool localReader_;

        public ReaderListChangedEventArgs(String _portName, ReaderListAction _action,bool _localReader)
        {
            action_ = _action;
            portName_ = _portName;
            localReader_ = _localReader;
        }

        public String portName
        {
            get { return portName_; }
        }
        public ReaderListAction action
        {
            get { return action_; }
        }
        public bool localReader
        {
            get { return localReader_; }
        }
     }
}
