/*
 * Event data for a change in the LF reader list, giving the serial, the action taken and the
 * reader object.
 */
namespace ReaderManagement
{
    public class LFReaderListChangedEventArgs
    {
           private byte[] serial_;
        private ReaderListAction action_;
        private RfidReaderTI_LF_MDR2 reader_;

        public LFReaderListChangedEventArgs(byte[] _serial, ReaderListAction _action, RfidReaderTI_LF_MDR2 _reader)
        {
            action_ = _action;
            serial_ = _serial;
            reader_ = _reader;
        }

        /// <summary>
        /// As LFManager raises it, reader is null on removal, and serial is null when RemoveReader
        /// clears every reader.
        /// </summary>
        public byte[] serial
        {
            get { return serial_; }
        }
        public ReaderListAction action
        {
            get { return action_; }
        }
        public RfidReaderTI_LF_MDR2 reader
        {
            get { return reader_; }
        }
    }
}
