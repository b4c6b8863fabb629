/*
 * Sends memory, prepared-write, clock and option-flag commands to an RFID reader as AT text lines
 * and turns the reader's line-by-line replies into events. The command methods build a command
 * string and queue a Request tagged with a RequestType, usually carrying an event-args object in
 * Parameters[0]. The matching Parse...Answer method fills that object in as reply lines arrive. A
 * final OK or ERROR line raises the success or failure event and sets waitForConfirmation to
 * RequestType.None. ReadAllTagsFromMemory pages through memory by queuing follow-up requests that
 * share one args object until a batch comes back short.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace ReaderManagement
{
    public partial class RfidReader
    {
        #region GetWriteTagToMemoryState

        /// <summary>
        /// Raised with no state data when the reader answers ERROR; the accessors only forward
        /// subscriptions to the backing delegate field, as every event in this class does.
        /// </summary>
        public event EventHandler getWriteTagToMemoryStateFailed
        {
            add
            {
                this.getWriteTagToMemoryStateFailedEvent += value;
            }
            remove
            {
                this.getWriteTagToMemoryStateFailedEvent -= value;
            }
        }

        /// <summary>
        /// Carries the parsed Enable value; raised only after a state line has set it and the
        /// closing OK arrives.
        /// </summary>
        public event EventHandler<GetWriteTagToMemoryStateEventArgs> getWriteTagToMemoryStateSuccessful
        {
            add
            {
                this.getWriteTagToMemoryStateSuccessfulEvent += value;
            }
            remove
            {
                this.getWriteTagToMemoryStateSuccessfulEvent -= value;
            }
        }

        /// <summary>
        /// Called once per reply line; a state line and the closing OK arrive as separate calls, so
        /// the parsed value is kept on the request's args object between them.
        /// </summary>
        private void ParseGetWriteTagToMemoryStateAnswer(string line)
        {
            // Only the exact texts ON and OFF set Enable; any other state text leaves it null.
            if (line.Equals("+MEM_Write=ON"))
            {
                (CurrentRequest.Parameters[0] as GetWriteTagToMemoryStateEventArgs).Enable = true;
            }
            else if (line.Equals("+MEM_Write=OFF"))
            {
                (CurrentRequest.Parameters[0] as GetWriteTagToMemoryStateEventArgs).Enable = false;
            }

            if (line.Equals("OK"))
            {
                // Success needs Enable to be set; an OK without an earlier state line raises
                // nothing and leaves waitForConfirmation unchanged.
                if ((CurrentRequest.Parameters[0] as GetWriteTagToMemoryStateEventArgs).Enable.HasValue)
                {
                    TriggerEventInContext<GetWriteTagToMemoryStateEventArgs>(getWriteTagToMemoryStateSuccessfulEvent, CurrentRequest.Parameters[0] as GetWriteTagToMemoryStateEventArgs);
                    waitForConfirmation = RequestType.None;
                }
            }
            else if (line.StartsWith("ERROR"))
            {
                // The failure event is a plain EventHandler, so it goes through the GUI-context
                // trigger with no args instead of the generic TriggerEventInContext.
                TriggerEventInGuiContext(getWriteTagToMemoryStateFailedEvent);

                waitForConfirmation = RequestType.None;
            }

        }
        #endregion


        
        
        
        
        
        
        #region ReadTagFromMemory

        /// <summary>
        /// Queues a read of count entries starting at index; index 5 and count 3 give
        /// "AT+MEM_Read,5,3". The args keep both values so the parser can hand them back in either
        /// event.
        /// </summary>
        private void ReadTagFromMemory(uint index, uint count)
        {
            string strCommand = "AT+MEM_Read," + index + "," + count + "\r\n";

            AddRequestToQueue(new Request(strCommand, RequestType.ReadTagFromMemory, new ReadTagFromMemoryEventArgs() {Index = index, Count = count}));
        }

        public event EventHandler<ReadTagFromMemoryEventArgs> readTagFromMemoryFailed
        {
            add
            {
                this.readTagFromMemoryFailedEvent += value;
            }
            remove
            {
                this.readTagFromMemoryFailedEvent -= value;
            }
        }

        public event EventHandler<ReadTagFromMemoryEventArgs> readTagFromMemorySuccessful
        {
            add
            {
                this.readTagFromMemorySuccessfulEvent += value;
            }
            remove
            {
                this.readTagFromMemorySuccessfulEvent -= value;
            }
        }

        private void ParseReadTagFromMemoryAnswer(string line)
        {
            // Raises success on OK and failure on ERROR, with the index and count given when the
            // request was built, and ends the wait. Data lines are not parsed.
            if (line.Equals("OK"))
            {
                TriggerEventInContext<ReadTagFromMemoryEventArgs>(readTagFromMemorySuccessfulEvent, CurrentRequest.Parameters[0] as ReadTagFromMemoryEventArgs);
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {
                TriggerEventInContext<ReadTagFromMemoryEventArgs>(readTagFromMemoryFailedEvent, CurrentRequest.Parameters[0] as ReadTagFromMemoryEventArgs);
                waitForConfirmation = RequestType.None;
            }
        }
        #endregion







        #region ReadAllTagsFromMemory

        /// <summary>
        /// Same as the two-argument overload with no caller object attached.
        /// </summary>
        public void ReadAllTagsFromMemory(uint batchSize)
        {
            ReadAllTagsFromMemory(batchSize, null);
        }

        /// <summary>
        /// Starts at index 0 with an empty Result list and LastBatchSize 0; Obj is never read here
        /// and only travels on the args to the events.
        /// </summary>
        public void ReadAllTagsFromMemory(uint batchSize, object obj)
        {
            AddRequestToQueue(new Request("AT+MEM_Read,0," + batchSize + "\r\n", RequestType.ReadAllTagsFromMemory, new ReadAllTagsFromMemoryEventArgs() { BatchSize = batchSize, CurrentIndex = 0, LastBatchSize = 0, Result = new List<string>(), Obj = obj }));
        }

        /// <summary>
        /// Queues the next page using the same args object, so Result keeps growing across batches
        /// and CurrentIndex says where to resume.
        /// </summary>
        private void ReadAllTagsFromMemory(ReadAllTagsFromMemoryEventArgs args)
        {
            string strCommand = "AT+MEM_Read," + args.CurrentIndex + "," + args.BatchSize + "\r\n";

            // The follow-up uses RequestPriority.High, while the first request uses the
            // single-argument AddRequestToQueue call.
            AddRequestToQueue(new Request(strCommand, RequestType.ReadAllTagsFromMemory, args), RequestPriority.High);
        }

        public event EventHandler<ReadAllTagsFromMemoryEventArgs> readAllTagsFromMemoryFailed
        {
            add
            {
                this.readAllTagsFromMemoryFailedEvent += value;
            }
            remove
            {
                this.readAllTagsFromMemoryFailedEvent -= value;
            }
        }

        public event EventHandler<ReadAllTagsFromMemoryEventArgs> readAllTagsFromMemorySuccessful
        {
            add
            {
                this.readAllTagsFromMemorySuccessfulEvent += value;
            }
            remove
            {
                this.readAllTagsFromMemorySuccessfulEvent -= value;
            }
        }

        /// <summary>
        /// Collects +MEMENTRY lines into Result, counts them in LastBatchSize, and on OK either
        /// requests the next page or finishes.
        /// </summary>
        private void ParseReadAllTagsFromMemoryAnswer(string line)
        {
            // The prefix "+MEMENTRY," is 10 characters, so Length > 10 ensures there is text after
            // it to match.
            if (line.StartsWith("+MEMENTRY,") && line.Length > 10)
            {
                // The text after the prefix is expected as index,size:data, and the parse below
                // cuts it at the first comma and the first colon.
                Match match = parseReadAllTagsFromMemoryAnswerRegex.Match(line.Substring(10));

                if (match.Success)
                {
                    try
                    {
                        // For "3,5:ABCDE" the index is "3", the size is the 5 between the comma
                        // and the colon, and the data is "ABCDE" after the colon.
                        int index = Convert.ToInt32(match.Value.Substring(0, match.Value.IndexOf(',')));
                        int size = Convert.ToInt32(match.Value.Substring(match.Value.IndexOf(',') + 1, match.Value.IndexOf(':') - (match.Value.IndexOf(',') + 1)));

                        // Entries whose data is shorter than size are dropped, either by this
                        // check or by the Substring exception swallowed in the catch, and so are
                        // entries with unparsable numbers; a dropped entry is not counted in
                        // LastBatchSize.
                        if (match.Value.Length >= match.Value.IndexOf(':') + size)
                        {
                            (CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs).Result.Add(match.Value.Substring(match.Value.IndexOf(':') + 1, size));
                            (CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs).LastBatchSize++;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (line.Equals("OK"))
            {
                // A full batch means there may be more data. With BatchSize 10 and 25 stored
                // entries, reads at 0 and 10 each return 10, so paging continues. The read at 20
                // returns 5, which raises success with all 25 entries. BatchSize 0 always finishes
                // on the first OK.
                if ((CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs).BatchSize > 0 && (CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs).BatchSize == (CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs).LastBatchSize)
                {
                    (CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs).LastBatchSize = 0;
                    (CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs).CurrentIndex += (CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs).BatchSize;

                    // The follow-up is queued before the wait is cleared, so it is already waiting
                    // when the queue moves on.
                    ReadAllTagsFromMemory(CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs);

                    // The success event is not raised for intermediate batches; callers see only
                    // the final result.
                    waitForConfirmation = RequestType.None;
                }
                else
                {
                    // Reached on a short or empty batch; Result holds every entry gathered over
                    // all pages.
                    TriggerEventInContext<ReadAllTagsFromMemoryEventArgs>(readAllTagsFromMemorySuccessfulEvent, CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs);
                    
                    waitForConfirmation = RequestType.None;
                }
            }
            else if (line.StartsWith("ERROR"))
            {
                // Failure passes the same args, so Result and CurrentIndex show what was read
                // before the error.
                TriggerEventInContext<ReadAllTagsFromMemoryEventArgs>(readAllTagsFromMemoryFailedEvent, CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs);
                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region ClearReaderMemory

        /// <summary>
        /// Carries no args object; both outcomes are reported through plain EventHandler events.
        /// </summary>
        public void ClearReaderMemory()
        {
            AddRequestToQueue(new Request("AT+MEM_Clear\r\n", RequestType.ClearReaderMemory));
        }

        public event EventHandler clearReaderMemoryFailed
        {
            add
            {
                this.clearReaderMemoryFailedEvent += value;
            }
            remove
            {
                this.clearReaderMemoryFailedEvent -= value;
            }
        }

        public event EventHandler clearReaderMemorySuccessful
        {
            add
            {
                this.clearReaderMemorySuccessfulEvent += value;
            }
            remove
            {
                this.clearReaderMemorySuccessfulEvent -= value;
            }
        }

        /// <summary>
        /// Any OK or ERROR line ends the request; other lines are ignored.
        /// </summary>
        private void ParseClearReaderMemoryAnswer(string line)
        {
            if (line.Equals("OK"))
            {
                TriggerEventInGuiContext(clearReaderMemorySuccessfulEvent);
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {
                TriggerEventInGuiContext(clearReaderMemoryFailedEvent);
                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region GetReaderMemorySize

        public void GetReaderMemorySize()
        {
            // Uses default priority; the overload below lets callers queue the size query at
            // another priority.
            GetReaderMemorySize(RequestPriority.Default);
        }

        public void GetReaderMemorySize(RequestPriority priority)
        {
            // Both values start null so the parser can tell at OK whether a +MEM line was parsed.
            AddRequestToQueue(new Request("AT+MEM?\r\n", RequestType.GetReaderMemorySize, new GetReaderMemorySizeEventArgs() { InternalMemoryUsed = null, InternalMemoryTotal = null }), priority);
        }

        public event EventHandler getReaderMemorySizeFailed
        {
            add
            {
                this.getReaderMemorySizeFailedEvent += value;
            }
            remove
            {
                this.getReaderMemorySizeFailedEvent -= value;
            }
        }

        public event EventHandler<GetReaderMemorySizeEventArgs> getReaderMemorySizeSuccessful
        {
            add
            {
                this.getReaderMemorySizeSuccessfulEvent += value;
            }
            remove
            {
                this.getReaderMemorySizeSuccessfulEvent -= value;
            }
        }

        private void ParseGetReaderMemorySizeAnswer(string line)
        {
            if (line.StartsWith("+MEM="))
            {
                // The pattern demands digits on both sides of the slash; a line like "+MEM=abc"
                // starts with the prefix but sets nothing.
                Regex parseMemRegEx = new Regex(@"\+MEM=\d+/\d+");
                Match match = parseMemRegEx.Match(line);
                if (match.Success)
                {
                    // For "+MEM=120/4096" the used value is taken from character 5 up to the slash
                    // (120) and the total from after the slash (4096). A number too large for
                    // Int32 throws, and the catch resets both values to null.
                    try
                    {
                        (CurrentRequest.Parameters[0] as GetReaderMemorySizeEventArgs).InternalMemoryUsed = Convert.ToInt32(match.Value.Substring(5, match.Value.IndexOf('/') - 5));
                        (CurrentRequest.Parameters[0] as GetReaderMemorySizeEventArgs).InternalMemoryTotal = Convert.ToInt32(match.Value.Substring(match.Value.IndexOf('/') + 1));
                    }
                    catch
                    {
                        (CurrentRequest.Parameters[0] as GetReaderMemorySizeEventArgs).InternalMemoryUsed = null;
                        (CurrentRequest.Parameters[0] as GetReaderMemorySizeEventArgs).InternalMemoryTotal = null;
                    }
                }
            }

            if (line.Equals("OK"))
            {
                // Only the total is checked. Without it the OK raises nothing and leaves
                // waitForConfirmation set.
                if ((CurrentRequest.Parameters[0] as GetReaderMemorySizeEventArgs).InternalMemoryTotal != null)
                {
                    TriggerEventInContext<GetReaderMemorySizeEventArgs>(getReaderMemorySizeSuccessfulEvent, CurrentRequest.Parameters[0] as GetReaderMemorySizeEventArgs);
                    waitForConfirmation = RequestType.None;
                }
            }
            else if (line.StartsWith("ERROR"))
            {
                // Failure is a plain EventHandler, so the caller receives no args on ERROR.
                TriggerEventInGuiContext(getReaderMemorySizeFailedEvent);

                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region SetWriteTagToMemoryMode

        public void SetWriteTagToMemoryMode(WriteTagToMemoryMode mode)
        {
            // The mode is sent as its integer enum value, and the same value is kept on the args
            // for the events.
            string strCommand = "AT+MEM_Mode=" + (int)mode + "\r\n";

            AddRequestToQueue(new Request(strCommand, RequestType.SetWriteTagToMemoryMode, new SetWriteTagToMemoryModeEventArgs() { Mode = mode }));
        }

        public event EventHandler<SetWriteTagToMemoryModeEventArgs> setWriteTagToMemoryModeFailed
        {
            add
            {
                this.setWriteTagToMemoryModeFailedEvent += value;
            }
            remove
            {
                this.setWriteTagToMemoryModeFailedEvent -= value;
            }
        }

        public event EventHandler<SetWriteTagToMemoryModeEventArgs> setWriteTagToMemoryModeSuccessful
        {
            add
            {
                this.setWriteTagToMemoryModeSuccessfulEvent += value;
            }
            remove
            {
                this.setWriteTagToMemoryModeSuccessfulEvent -= value;
            }
        }

        /// <summary>
        /// Both outcomes pass back the requested Mode so handlers can tell which setting was
        /// accepted or refused.
        /// </summary>
        private void ParseSetWriteTagToMemoryModeAnswer(string line)
        {
            if (line.Equals("OK"))
            {
                TriggerEventInContext<SetWriteTagToMemoryModeEventArgs>(setWriteTagToMemoryModeSuccessfulEvent, CurrentRequest.Parameters[0] as SetWriteTagToMemoryModeEventArgs);
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {
                TriggerEventInContext<SetWriteTagToMemoryModeEventArgs>(setWriteTagToMemoryModeFailedEvent, CurrentRequest.Parameters[0] as SetWriteTagToMemoryModeEventArgs);
                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region GetWriteTagToMemoryMode

        public void GetWriteTagToMemoryMode()
        {
            // Mode starts null; the parser sets it only from a recognised +MEMMODE line.
            AddRequestToQueue(new Request("AT+MEM_Mode?\r\n", RequestType.GetWriteTagToMemoryMode, new GetWriteTagToMemoryModeEventArgs() { Mode = null}));
        }



        public event EventHandler getWriteTagToMemoryModeFailed
        {
            add
            {
                this.getWriteTagToMemoryModeFailedEvent += value;
            }
            remove
            {
                this.getWriteTagToMemoryModeFailedEvent -= value;
            }
        }

        public event EventHandler<GetWriteTagToMemoryModeEventArgs> getWriteTagToMemoryModeSuccessful
        {
            add
            {
                this.getWriteTagToMemoryModeSuccessfulEvent += value;
            }
            remove
            {
                this.getWriteTagToMemoryModeSuccessfulEvent -= value;
            }
        }

        private void ParseGetWriteTagToMemoryModeAnswer(string line)
        {
            // Only 1 and 2 are mapped, to discard and ringBuffer; any other mode text leaves Mode
            // null.
            if (line.Equals("+MEMMODE=1"))
            {
                (CurrentRequest.Parameters[0] as GetWriteTagToMemoryModeEventArgs).Mode = WriteTagToMemoryMode.discard;
            }
            else if (line.Equals("+MEMMODE=2"))
            {
                (CurrentRequest.Parameters[0] as GetWriteTagToMemoryModeEventArgs).Mode = WriteTagToMemoryMode.ringBuffer;
            }

            if (line.Equals("OK"))
            {
                // An OK with no recognised mode line raises nothing and keeps the wait set.
                if ((CurrentRequest.Parameters[0] as GetWriteTagToMemoryModeEventArgs).Mode.HasValue)
                {
                    TriggerEventInContext<GetWriteTagToMemoryModeEventArgs>(getWriteTagToMemoryModeSuccessfulEvent, CurrentRequest.Parameters[0] as GetWriteTagToMemoryModeEventArgs);
                    waitForConfirmation = RequestType.None;
                }
            }
            else if (line.StartsWith("ERROR"))
            {
                TriggerEventInGuiContext(getWriteTagToMemoryModeFailedEvent);

                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region SetWritePrepare

        /// <summary>
        /// Returns false without queuing anything when content is null or empty. Otherwise it
        /// returns true once the request is queued, not when the reader confirms it.
        /// </summary>
        public bool SetWritePrepare(uint index, string content, object identifier)
        {
            if (string.IsNullOrEmpty(content))
            {
                return false;
            }

            // Index 2 with content "ABC" gives "AT+Write_Prepare,2,3", a carriage return, then
            // "ABC"; the stated length is content.Length, and no CR LF follows the content.
            string strCommand = "AT+Write_Prepare," + index + "," + content.Length + Convert.ToChar(13) + content;

            // Content, Index and Identifier are kept so both events report exactly what was sent.
            AddRequestToQueue(new Request(strCommand, RequestType.SetWritePrepare, new SetWritePrepareEventArgs() {Content = content, Index = index, Identifier = identifier}));
            
            return true;
        }

        public event EventHandler<SetWritePrepareEventArgs> setWritePrepareFailed
        {
            add
            {
                this.setWritePrepareFailedEvent += value;
            }
            remove
            {
                this.setWritePrepareFailedEvent -= value;
            }
        }

        public event EventHandler<SetWritePrepareEventArgs> setWritePrepareSuccessful
        {
            add
            {
                this.setWritePrepareSuccessfulEvent += value;
            }
            remove
            {
                this.setWritePrepareSuccessfulEvent -= value;
            }
        }

        /// <summary>
        /// Both outcomes echo the args from SetWritePrepare, including the caller's Identifier.
        /// </summary>
        private void ParseSetWritePrepareAnswer(string line)
        {
            if (line.Equals("OK"))
            {
                TriggerEventInContext<SetWritePrepareEventArgs>(setWritePrepareSuccessfulEvent, CurrentRequest.Parameters[0] as SetWritePrepareEventArgs);
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {
                TriggerEventInContext<SetWritePrepareEventArgs>(setWritePrepareFailedEvent, CurrentRequest.Parameters[0] as SetWritePrepareEventArgs);
                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region GetWritePrepare

        public void GetWritePrepare(object identifier)
        {
            // Content starts null and Index 0; the parser replaces both from a +PREPAREDDATA line.
            AddRequestToQueue(new Request("AT+Write_Prepare?\r\n", RequestType.GetWritePrepare, new GetWritePrepareEventArgs() {Content = null, Index = 0, Identifier = identifier}));
        }

        public event EventHandler<GetWritePrepareEventArgs> getWritePrepareFailed
        {
            add
            {
                this.getWritePrepareFailedEvent += value;
            }
            remove
            {
                this.getWritePrepareFailedEvent -= value;
            }
        }

        public event EventHandler<GetWritePrepareEventArgs> getWritePrepareSuccessful
        {
            add
            {
                this.getWritePrepareSuccessfulEvent += value;
            }
            remove
            {
                this.getWritePrepareSuccessfulEvent -= value;
            }
        }

        private void ParseGetWritePrepareAnswer(string line)
        {
            // The prefix "+PREPAREDDATA," is 14 characters; Length > 14 ensures there is text
            // after it.
            if (line.StartsWith("+PREPAREDDATA,") && line.Length > 14)
            {
                // Singleline lets the final .* match newlines, so data containing line breaks is
                // kept whole within the line passed in.
                Regex parseDataRegex = new Regex(@"\d+,\d+:.*", RegexOptions.Singleline);
                Match match = parseDataRegex.Match(line.Substring(14));
                if (match.Success)
                {
                    try
                    {
                        // Same cut as for memory entries: "2,3:ABC" gives Index 2, size 3 and
                        // Content "ABC". A number too large for Int32 throws and is swallowed,
                        // leaving Content null.
                        int index = Convert.ToInt32(match.Value.Substring(0, match.Value.IndexOf(',')));
                        int size = Convert.ToInt32(match.Value.Substring(match.Value.IndexOf(',') + 1, match.Value.IndexOf(':') - (match.Value.IndexOf(',') + 1)));

                        // Content is set only when enough characters follow the colon; otherwise
                        // Content stays null, or the Substring exception is swallowed.
                        if (match.Value.Length >= match.Value.IndexOf(':') + size)
                        {
                            (CurrentRequest.Parameters[0] as GetWritePrepareEventArgs).Index = Convert.ToUInt32(index);
                            (CurrentRequest.Parameters[0] as GetWritePrepareEventArgs).Content = match.Value.Substring(match.Value.IndexOf(':') + 1, size);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (line.Equals("OK"))
            {
                // A null Content makes OK raise nothing and keep the wait set, but a size of 0
                // yields an empty string, which still counts as success.
                if ((CurrentRequest.Parameters[0] as GetWritePrepareEventArgs).Content != null)
                {
                    TriggerEventInContext<GetWritePrepareEventArgs>(getWritePrepareSuccessfulEvent, CurrentRequest.Parameters[0] as GetWritePrepareEventArgs);
                    waitForConfirmation = RequestType.None;
                }
            }
            else if (line.StartsWith("ERROR"))
            {
                // Failure passes the args, so Identifier reaches the handler even on ERROR.
                TriggerEventInContext<GetWritePrepareEventArgs>(getWritePrepareFailedEvent, CurrentRequest.Parameters[0] as GetWritePrepareEventArgs);

                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region ClearWritePrepare

        public void ClearWritePrepare(object identifier)
        {
            // Identifier is the only state carried; it is returned unchanged in either event.
            AddRequestToQueue(new Request("AT+Write_Prepare,Clear\r\n", RequestType.ClearWritePrepare, new ClearWritePrepareEventArgs() {Identifier = identifier}));
        }

        public event EventHandler<ClearWritePrepareEventArgs> clearWritePrepareFailed
        {
            add
            {
                this.clearWritePrepareFailedEvent += value;
            }
            remove
            {
                this.clearWritePrepareFailedEvent -= value;
            }
        }

        public event EventHandler<ClearWritePrepareEventArgs> clearWritePrepareSuccessful
        {
            add
            {
                this.clearWritePrepareSuccessfulEvent += value;
            }
            remove
            {
                this.clearWritePrepareSuccessfulEvent -= value;
            }
        }

        private void ParseClearWritePrepareAnswer(string line)
        {
            if (line.Equals("OK"))
            {
                TriggerEventInContext<ClearWritePrepareEventArgs>(clearWritePrepareSuccessfulEvent, CurrentRequest.Parameters[0] as ClearWritePrepareEventArgs);
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {
                TriggerEventInContext<ClearWritePrepareEventArgs>(clearWritePrepareFailedEvent, CurrentRequest.Parameters[0] as ClearWritePrepareEventArgs);
                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region WritePrepare

        public void WritePrepare()
        {
            // No args object is attached; the outcome is reported only through plain EventHandler
            // events.
            AddRequestToQueue(new Request("AT+Write!\r\n", RequestType.WritePrepare));
        }

        public event EventHandler writePrepareFailed
        {
            add
            {
                this.writePrepareFailedEvent += value;
            }
            remove
            {
                this.writePrepareFailedEvent -= value;
            }
        }

        public event EventHandler writePrepareSuccessful
        {
            add
            {
                this.writePrepareSuccessfulEvent += value;
            }
            remove
            {
                this.writePrepareSuccessfulEvent -= value;
            }
        }

        /// <summary>
        /// Any OK or ERROR ends the request; other lines are ignored.
        /// </summary>
        private void ParseWritePrepareAnswer(string line)
        {
            if (line.Equals("OK"))
            {
                TriggerEventInGuiContext(writePrepareSuccessfulEvent);
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {
                TriggerEventInGuiContext(writePrepareFailedEvent);
                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region GetDeviceTime

        public void GetDeviceTime()
        {
            // Default priority and no identifier; the overloads below let callers choose either.
            GetDeviceTime(RequestPriority.Default, null);
        }

        public void GetDeviceTime(RequestPriority priority)
        {
            GetDeviceTime(priority, null);
        }

        /// <summary>
        /// The args are wrapped in an object array and identifier is also passed to the Request
        /// itself, besides being stored on the args.
        /// </summary>
        public void GetDeviceTime(RequestPriority priority, object identifier)
        {
            AddRequestToQueue(new Request("AT+TIME?\r\n", RequestType.GetDeviceTime, new object[] { new GetDeviceTimeEventArgs() { Time = null, Identifier = identifier} }, identifier), priority);
        }

        public event EventHandler<GetDeviceTimeEventArgs> getDeviceTimeFailed
        {
            add
            {
                this.getDeviceTimeFailedEvent += value;
            }
            remove
            {
                this.getDeviceTimeFailedEvent -= value;
            }
        }

        public event EventHandler<GetDeviceTimeEventArgs> getDeviceTimeSuccessful
        {
            add
            {
                this.getDeviceTimeSuccessfulEvent += value;
            }
            remove
            {
                this.getDeviceTimeSuccessfulEvent -= value;
            }
        }

        private void ParseGetDeviceTimeAnswer(string line)
        {
            if (line.StartsWith("+TIME="))
            {
                // DateTime.Parse reads the text after "+TIME=" using the current culture; text it
                // cannot read leaves Time null.
                try
                {
                    (CurrentRequest.Parameters[0] as GetDeviceTimeEventArgs).Time = DateTime.Parse(line.Substring(6));
                }
                catch
                {
                    (CurrentRequest.Parameters[0] as GetDeviceTimeEventArgs).Time = null;
                }
            }

            // Unlike the other query parsers, OK here always ends the request: success if a time
            // was parsed, failure otherwise.
            if (line.Equals("OK"))
            {
                if ((CurrentRequest.Parameters[0] as GetDeviceTimeEventArgs).Time != null)
                {
                    TriggerEventInContext<GetDeviceTimeEventArgs>(getDeviceTimeSuccessfulEvent, CurrentRequest.Parameters[0] as GetDeviceTimeEventArgs);
                }
                else
                {
                    TriggerEventInContext<GetDeviceTimeEventArgs>(getDeviceTimeFailedEvent, CurrentRequest.Parameters[0] as GetDeviceTimeEventArgs);
                }

                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {
                // ERROR also reports through the generic failure event, so Identifier reaches the
                // handler.
                TriggerEventInContext<GetDeviceTimeEventArgs>(getDeviceTimeFailedEvent, CurrentRequest.Parameters[0] as GetDeviceTimeEventArgs);

                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region SetDeviceTime

        public void SetDeviceTime(DateTime time)
        {
            // The "s" format writes the sortable pattern: year-month-day, a T, then
            // hours:minutes:seconds, with no fractional seconds and no time-zone offset.
            string strCommand = "AT+TIME=" + string.Format("{0:s}", time) + "\r\n";

            AddRequestToQueue(new Request(strCommand, RequestType.SetDeviceTime, new SetDeviceTimeEventArgs() { Time = time }));
        }

        public event EventHandler<SetDeviceTimeEventArgs> setDeviceTimeFailed
        {
            add
            {
                this.setDeviceTimeFailedEvent += value;
            }
            remove
            {
                this.setDeviceTimeFailedEvent -= value;
            }
        }

        public event EventHandler<SetDeviceTimeEventArgs> setDeviceTimeSuccessful
        {
            add
            {
                this.setDeviceTimeSuccessfulEvent += value;
            }
            remove
            {
                this.setDeviceTimeSuccessfulEvent -= value;
            }
        }

        /// <summary>
        /// Both outcomes pass back the requested Time so handlers know which value was accepted or
        /// refused.
        /// </summary>
        private void ParseSetDeviceTimeAnswer(string line)
        {
            if (line.Equals("OK"))
            {
                TriggerEventInContext<SetDeviceTimeEventArgs>(setDeviceTimeSuccessfulEvent, CurrentRequest.Parameters[0] as SetDeviceTimeEventArgs);
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {
                TriggerEventInContext<SetDeviceTimeEventArgs>(setDeviceTimeFailedEvent, CurrentRequest.Parameters[0] as SetDeviceTimeEventArgs);
                waitForConfirmation = RequestType.None;
            }
        }
        #endregion






        #region GetOptionFlag

        public void GetOptionFlag()
        {
            // Default priority and no identifier.
            GetOptionFlag(RequestPriority.Default, null);
        }

        public void GetOptionFlag(RequestPriority priority)
        {
            GetOptionFlag(priority, null);
        }

        public void GetOptionFlag(RequestPriority priority, object identifier)
        {
            // IsSet starts null, and the args are wrapped in an object array with identifier also
            // passed to the Request, as in GetDeviceTime.
            AddRequestToQueue(new Request("AT+OPTIONFLAG?\r\n", RequestType.GetOptionFlag, new object[] { new GetOptionFlagEventArgs() { IsSet = null, Identifier = identifier } }, identifier), priority);
        }

        public event EventHandler<GetOptionFlagEventArgs> getOptionFlagFailed
        {
            add
            {
                this.getOptionFlagFailedEvent += value;
            }
            remove
            {
                this.getOptionFlagFailedEvent -= value;
            }
        }

        /// <summary>
        /// Carries GetOptionFlagEventArgs with IsSet and the caller's Identifier.
        /// </summary>
        public event EventHandler<GetOptionFlagEventArgs> getOptionFlagSuccessful
        {
            add
            {
                this.getOptionFlagSuccessfulEvent += value;
            }
            remove
            {
                this.getOptionFlagSuccessfulEvent -= value;
            }
        }
        #endregion
    }
}
