namespace ReaderManagement {
    using System.Threading;
    using System.Text.RegularExpressions;
    using System.Runtime.CompilerServices;
    using System;

    /// <summary> A reader instance of this class manages a connection to an RFID reader and allows sending commands to it.
    public partial class RfidReader {
        /// <summary> This event is triggered when the option flag could not be set. </summary>
        public event EventHandler<SetOptionFlagEventArgs> setOptionFlagFailed {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { setOptionFlagFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { setOptionFlagFailedEvent -= value; }
        }
        /// <summary> This event is triggered when the option flag was set successfully. </summary>
        public event EventHandler<SetOptionFlagEventArgs> setOptionFlagSuccessful {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { setOptionFlagSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { setOptionFlagSuccessfulEvent -= value; }
        }

        /// <summary> This event is triggered when a block was locked successfully. </summary>
        public event TagStateEventHandler lockTransponderBlockSuccessful {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { lockTransponderBlockSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { lockTransponderBlockSuccessfulEvent -= value; }
        }
        /// <summary> This event is triggered when a block could not be locked. </summary>
        public event TagStateEventHandler lockTransponderBlockFailed {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { lockTransponderBlockFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { lockTransponderBlockFailedEvent -= value; }
        }

        /// <summary> This event is triggered when the lock state of a block could be determined. </summary>
        public event TagStateEventHandler getTransponderLockStateSuccessful {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { getTransponderLockStateSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { getTransponderLockStateSuccessfulEvent -= value; }
        }
        /// <summary> This event is triggered when the lock state of a block could not be determined. </summary>
        public event TagStateEventHandler getTransponderLockStateFailed {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { getTransponderLockStateFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { getTransponderLockStateFailedEvent -= value; }
        }

        /// <summary> This event is triggered when a new calibration procedure was initialized. </summary>
        public event EventHandler<FillLevelCalibrationEventArgs> CalibrateSensorSuccessful {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { calibrateSensorSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { calibrateSensorSuccessfulEvent -= value; }
        }
        /// <summary> This event is triggered when a new calibration procedure could not be initialized. </summary>
        public event EventHandler<FillLevelCalibrationEventArgs> CalibrateSensorFailed {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { calibrateSensorFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { calibrateSensorFailedEvent -= value; }
        }

        /// <summary> This event is triggered when the sensor's fill level could be determined. </summary>
        public event EventHandler<FillLevelEventArgs> GetFillLevelSuccessful {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { getFillLevelSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { getFillLevelSuccessfulEvent -= value; }
        }
        /// <summary> This event is triggered when the sensor's fill level could not be determined. </summary>
        public event EventHandler GetFillLevelFailed {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { getFillLevelFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { getFillLevelFailedEvent -= value; }
        }

        /// <summary> This event is triggered when a NDEF write request finishes successfully. </summary>
        public event EventHandler<StringEventArgs> WriteNdefSuccessful {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { writeNdefSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { writeNdefSuccessfulEvent -= value; }
        }
        /// <summary> This event is triggered when a NDEF write request could not be carried out. </summary>
        public event EventHandler<StringEventArgs> WriteNdefFailed {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { writeNdefFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { writeNdefFailedEvent -= value; }
        }

        #region "AT+OPTIONFLAG" Parsing
    
        /// <summary> Analyzes a response to an command "AT+OPTIONFLAG?" and extract the status of the reader option flag. </summary>
        /// <param name="line">The response to parse.</param>
        private void ParseGetOptionFlagAnswer(string line) {
            if (line.StartsWith("+OPTIONFLAG=0") || line.StartsWith("+OPTIONFLAG=1")) {
                (CurrentRequest.Parameters[0] as GetOptionFlagEventArgs).IsSet = line[12] == '1';
            }
            if (line.Equals("OK")) {
                if ((CurrentRequest.Parameters[0] as GetOptionFlagEventArgs).IsSet != null) {
                    TriggerEventInContext<GetOptionFlagEventArgs>(getOptionFlagSuccessfulEvent, CurrentRequest.Parameters[0] as GetOptionFlagEventArgs);
                }
                else {
                    TriggerEventInContext<GetOptionFlagEventArgs>(getOptionFlagFailedEvent, CurrentRequest.Parameters[0] as GetOptionFlagEventArgs);
                }
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR")) {
                TriggerEventInContext<GetOptionFlagEventArgs>(getOptionFlagFailedEvent, CurrentRequest.Parameters[0] as GetOptionFlagEventArgs);
                waitForConfirmation = RequestType.None;
            }
        }
        #endregion

        #region "AT+OPTIONFLAG=" Writing
    
        /// <summary> Sends a command to write the reader option flag. </summary>
        /// <param name="optionFlag">Requested status of the reader option flag.</param>
        public void SetOptionFlag(bool optionFlag) {
            AddRequestToQueue(new Request(@"AT+OPTIONFLAG=" + (optionFlag ? "1" : "0") + "\r\n", RequestType.SetOptionFlag, new SetOptionFlagEventArgs() {IsSet = optionFlag}));

        }

        /// <summary> Analyzes a response to an command "AT+OPTIONFLAG=". </summary>
        /// <param name="line">The response to parse.</param>
        private void ParseSetOptionFlagAnswer(string line) {
            if (line.Equals("OK")) {
                TriggerEventInContext<SetOptionFlagEventArgs>(setOptionFlagSuccessfulEvent, CurrentRequest.Parameters[0] as SetOptionFlagEventArgs);
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR")) {
                TriggerEventInContext<SetOptionFlagEventArgs>(setOptionFlagFailedEvent, CurrentRequest.Parameters[0] as SetOptionFlagEventArgs);
                waitForConfirmation = RequestType.None;
            }
        }

        #endregion

        #region "AT+KTSKEY=" Writing

        /// <summary> Send a command to the reader to set the signing key used for signing transponders on this reader. </summary>
        /// <param name="key">The key to set (hex-coded string).</param>
        public bool SetSigningKey(string key) {
            if (string.IsNullOrEmpty(key)) {
                return false;
            }
            AddRequestToQueue(new Request(@"AT+KTSKEY=" + key + "\r\n", RequestType.SetSigningKey));
            return true;
        }
        #endregion

        #region "AT+SIGNTRANSPONDER" Forwarding

        /// <summary> Send a command to the reader to sign the transponder placed on it. </summary>
        public void SignTransponder() {
            AddRequestToQueue(new Request(@"AT+SIGNTRANSPONDER" + "\r\n", RequestType.SignTransponder));
        }
        #endregion
    
        #region "AT+VERIFYTRANSPONDER" Forwarding

        /// <summary> Send a command to the reader to verify the signature of the transponder placed on it (if it has any). </summary>
        public void VerifyTransponder() {
            AddRequestToQueue(new Request(@"AT+VERIFYTRANSPONDER" + "\r\n", RequestType.VerifyTransponder));
        }
        #endregion

        #region "AT+LOCK" Forwarding

        /// <summary> Send a command to the reader to lock the transponder's block nr. blockNbr. </summary>
        /// <param name="uid">The uid of the transponder to lock (null for all).</param>
        /// <param name="blockNbr">The block number.</param>
        public void LockTransponderBlock(string uid, int blockNbr) {
            if (IsValidUid(uid)) {
                AddRequestToQueue(new Request(new[] { uid, blockNbr.ToString(), @"AT+LOCK," + uid + "," + blockNbr + "\r\n" }, RequestType.LockTransponderBlock));

            }
            else {
                AddRequestToQueue(new Request(new[] { null, blockNbr.ToString(), @"AT+LOCK," + blockNbr + "\r\n" }, RequestType.LockTransponderBlock));
            }
        }

        /// <summary> Analyzes a response to an "AT+LOCK" command.</summary>
        /// <param name="answer">The answer to analyze.</param>
        private void ParseLockTransponderAnswer(string answer) {
            if (answer.Equals("OK")) {
                OnLockTransponderBlockSuccessful(new TagStateEventArgs(RequestAssociatedUid, null, RequestAssociatedBlock));
                waitForConfirmation = RequestType.None;
            }
            else if (answer.StartsWith("ERROR")) {
                OnLockTransponderBlockFailed(new TagStateEventArgs(RequestAssociatedUid, (answer.StartsWith("ERROR=") && answer.Length > 6) ? answer.Substring(6) : "Unknown error", RequestAssociatedBlock));
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary> Triggers an event in the context of the GUI.
        /// <param name="e">The event to trigger.</param>
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnLockTransponderBlockSuccessful(TagStateEventArgs e) {
            if (lockTransponderBlockSuccessfulEvent != null) {
                guiSynchContext.Post(innerArgs => { lockTransponderBlockSuccessfulEvent?.Invoke(this, e); }, e);
            }
        }

        /// <summary> Triggers an event in the context of the GUI.
        /// <param name="e">The event to trigger.</param>
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnLockTransponderBlockFailed(TagStateEventArgs e) {
            if (lockTransponderBlockFailedEvent != null) {
                guiSynchContext.Post(innerArgs => { lockTransponderBlockFailedEvent?.Invoke(this, e); }, e);
            }
        }
        #endregion

        #region "AT+LOCK?" Forwarding
    
        /// <summary> Send a command to the reader to find out the lock state of the transponder. </summary>
        /// <param name="uid">The uid of the transponder to query (null for all).</param>
        public void GetTransponderLockState(string uid) {
            if (IsValidUid(uid)) {
                AddRequestToQueue(new Request(new[] { uid, @"AT+LOCK," + uid + "?\r\n" }, RequestType.GetTransponderLockState));

            }
            else {
                AddRequestToQueue(new Request(new string[] { null, "AT+LOCK?\r\n" }, RequestType.GetTransponderLockState));
            }
        }

        /// <summary> Analyzes a response to an "AT+LOCK?" command.</summary>
        /// <param name="answer">The answer to analyze.</param>
        private void ParseGetTransponderLockStateAnswer(string answer) {
            if (answer.StartsWith("+LOCK=") && answer.Length > 6) {
                RequestAnswer = answer.Substring(6);
            }
            if (answer.Equals("OK")) {
                if (RequestAnswer != null) {
                    OnGetTransponderLockStateSuccessful(new TagStateEventArgs(RequestAssociatedUid, RequestAnswer.ToString()));
                }
                else {
                    OnGetTransponderLockStateFailed(new TagStateEventArgs(RequestAssociatedUid, (answer.StartsWith("ERROR=") && answer.Length > 6) ? answer.Substring(6) : "Unknown error"));
                }
                waitForConfirmation = RequestType.None;
            }
            else if (answer.StartsWith("ERROR")) {
                OnGetTransponderLockStateFailed(new TagStateEventArgs(RequestAssociatedUid, (answer.StartsWith("ERROR=") && answer.Length > 6) ? answer.Substring(6) : "Unknown error"));
                waitForConfirmation = RequestType.None;
            }
        }
        
        /// <summary> Triggers an event in the context of the GUI.
        /// <param name="e">The event to trigger.</param>
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnGetTransponderLockStateSuccessful(TagStateEventArgs e) {
            if (getTransponderLockStateSuccessfulEvent != null) {
                guiSynchContext.Post(innerArgs => { getTransponderLockStateSuccessfulEvent?.Invoke(this, e); }, e);
            }
        }

        /// <summary> Triggers an event in the context of the GUI.
        /// <param name="e">The event to trigger.</param>
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnGetTransponderLockStateFailed(TagStateEventArgs e) {
            if (getTransponderLockStateFailedEvent != null) {
                guiSynchContext.Post(innerArgs => { getTransponderLockStateFailedEvent?.Invoke(this, e); }, e);
            }
        }       
        #endregion

        #region "AT+FUELLSTAND=CAL_xxx" Forwarding

        /// <summary>Sends a command to the reader to start calibration.</summary>
        /// <param name="calibration">The calibration mode.</param>
        public void CalibrateSensor(SensorCalibration calibration) {
            string command = @"AT+FUELLSTAND," + (calibration == SensorCalibration.Full ? "CAL_FULL\r\n" : "CAL_EMPTY\r\n");
            AddRequestToQueue(new Request(new object[] { command, calibration }, RequestType.FillLevelCalibration));
        }

        /// <summary> Analyzes a response to an calibration reqeust.</summary>
        /// <param name="answer">The answer to analyze.</param>
        private void ParseCalibrateSensorAnswer(string answer) {
            if (answer.Equals("OK")) {
                OnCalibrateSensorSuccessful(new FillLevelCalibrationEventArgs(requestedCalibration));
                waitForConfirmation = RequestType.None;
            }
            else if (answer.StartsWith("ERROR")) {
                OnCalibrateSensorFailed(new FillLevelCalibrationEventArgs(requestedCalibration));
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary> Triggers an event in the context of the GUI.
        /// <param name="e">The event to trigger.</param>
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnCalibrateSensorSuccessful(FillLevelCalibrationEventArgs e) {
            TriggerEventInContext<FillLevelCalibrationEventArgs>(calibrateSensorSuccessfulEvent, e);
        }

        /// <summary> Triggers an event in the context of the GUI.
        /// <param name="e">The event to trigger.</param>
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnCalibrateSensorFailed(FillLevelCalibrationEventArgs e) {
            TriggerEventInContext<FillLevelCalibrationEventArgs>(calibrateSensorFailedEvent, e);
        }
        #endregion

        #region "AT+FUELLSTAND?" Forwarding

        /// <summary> Sends a command to the reader to get the sensor's current fill level.</summary>
        public void GetFillLevel() {
            AddRequestToQueue(new Request("AT+FUELLSTAND?\r\n", RequestType.GetFillLevel));
        }

        /// <summary> Analyzes a response to a GetFillLevel request.</summary>
        /// <param name="answer">The answer to analyze.</param>
        private void ParseGetFillLevelAnswer(string answer) {
            if (requestAnswer == null || !(requestAnswer is GetFillLevelRequestAnswer)) {
                requestAnswer = new GetFillLevelRequestAnswer();
            }
            if (answer.StartsWith("+FUELLSTAND=")) {
                Regex regex = new Regex(@"\+FUELLSTAND=\d+");
                Match m = regex.Match(answer);
                if (m.Success) {
                    try {
                        (requestAnswer as GetFillLevelRequestAnswer).FillLevel = Convert.ToInt32(m.Value.Substring(12));
                    } catch {}
                }
            }
            if (answer.StartsWith("+CYCLES=")) {
                Regex regex = new Regex(@"\+CYCLES=\d+");
                Match m = regex.Match(answer);
                if (m.Success) {
                    try {
                        (requestAnswer as GetFillLevelRequestAnswer).Cycles = Convert.ToInt32(m.Value.Substring(8));
                    } catch {}
                }
            }
            if (answer.Equals("OK")) {
                OnGetFillLevelSuccessful(new FillLevelEventArgs(((GetFillLevelRequestAnswer)requestAnswer).FillLevel, ((GetFillLevelRequestAnswer)requestAnswer).Cycles));
                waitForConfirmation = RequestType.None;
            } else if (answer.StartsWith("ERROR")) {
                OnGetFillLevelFailed();
                waitForConfirmation = RequestType.None;
            }
        }
    
        /// <summary> Triggers an event in the context of the GUI.
        /// <param name="e">The event to trigger.</param>
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnGetFillLevelSuccessful(FillLevelEventArgs e) {
            TriggerEventInContext<FillLevelEventArgs>(getFillLevelSuccessfulEvent, e);
        }

        /// <summary> Triggers an event in the context of the GUI.
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnGetFillLevelFailed() {
            TriggerEventInGuiContext(getFillLevelFailedEvent);
        }
        #endregion

        #region "AT+NDEF" Forwarding

        /// <summary> Send a command to the reader to write an NDEF message with a text or URI record on the nearby transponder.</summary>
        /// <param name="uid">The uid of the transponder to write this message on.</param>
        /// <param name="type">The record's type (text or URI).</param>
        /// <param name="content">The record's content (not a URI if the record is of type URI).</param>
        public void WriteNdef(string uid, NdefType type, string content) {
            if (content == null) {
                throw new ArgumentNullException("content");
            }
            AddNdefRequest(uid, type, content, null);
        }

        /// <summary> Send a command to the reader to write an NDEF message with a MIME typed record on the nearby transponder.</summary>
        /// <param name="uid">The uid of the transponder to write this message on.</param>
        /// <param name="type">The record's type (MIME).</param>
        /// <param name="content">The record's content.</param>
        /// <param name="mimeType">The MIME type of the record's content.</param>
        public void WriteNdef(string uid, NdefType type, string content, string mimeType) {
            if (content == null) {
                throw new ArgumentNullException("content");
            }
            if (type == NdefType.MIME && mimeType == null) {
                throw new ArgumentNullException("mimeType");
            }
            AddNdefRequest(uid, type, content, mimeType);
        }

        /// <summary> Adds a command to write an NDEF message with a record to the request queue.</summary>
        /// <param name="uid">The uid of the transponder to write this message on.</param>
        /// <param name="type">The record's type.</param>
        /// <param name="content">The record's content.</param>
        /// <param name="mimeType">The content's MIME (if the type is MIME).</param>
        private void AddNdefRequest(string uid, NdefType type, string content, string mimeType) {
            string command = @"AT+NDEF," + (string.IsNullOrEmpty(uid) ? "" : uid + ",") + type + "=" + (mimeType == null ? "" : mimeType + "\n") + content + "\r\n";
            AddRequestToQueue(new Request(new[] { uid, command }, RequestType.WriteNdef));
        }

        /// <summary> Analyzes a response to an NDEF write request.</summary>
        /// <param name="line">The answer to analyze.</param>
        private void ParseWriteNdefAnswer(string line) {
            if (line.Equals("OK")) {
                OnWriteNdefSuccessful(RequestAssociatedUid);
                waitForConfirmation = RequestType.None;
            } else if (line.StartsWith("ERROR")) {
                OnWriteNdefFailed(RequestAssociatedUid);
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary> Triggers an event in the context of the GUI.
        /// <param name="uid">The writes transponder's uid.</param>
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnWriteNdefSuccessful(string uid) {
            TriggerEventInContext<StringEventArgs>(writeNdefSuccessfulEvent, new StringEventArgs(uid));
        }

        /// <summary> Triggers an event in the context of the GUI.
        /// <param name="uid">The writes transponder's uid.</param>
        /// <remarks>The current SynchronizationContext will be captured.</remarks>
        protected virtual void OnWriteNdefFailed(string uid) {
            TriggerEventInContext<StringEventArgs>(writeNdefFailedEvent, new StringEventArgs(uid));
        }
        #endregion

        #region Yet unused Functionality

        /// <summary> Sends a command to the RFID reader to stop communicating with the transponder.</summary>
        public void TrfStandby() {
            AddRequestToQueue(new Request("AT+EN=0\r\n", RequestType.TrfStandby));
        }

        /// <summary> Sends a command to the RFID reader to undo a previous use of <see cref="TrfStandby"/>.</summary>
        public void WakeUpTrf() {
            AddRequestToQueue(new Request("AT+EN=8\r\n", RequestType.TrfWakeUp));
        }

        /// <summary> Sends a command to the RFID reader to test an emvco transponder (no specific answer expected).</summary>
        public void StartEMVcoTest() {
            AddRequestToQueue(new Request("AT+Select\r\n", RequestType.EMVcoTest));
        }
        #endregion

        /// <summary> Adds a request at the end of the request queue.</summary>
        /// <param name="request">The request to add.</param>
        private void AddRequestToQueue(Request request) {
            AddRequestToQueue(request, RequestPriority.Default);
        }

        /// <summary> Adds a request at the end or the beginning of the request queue.</summary>
        /// <param name="request">The request to add.</param>
        /// <param name="priority">The queue to add the request to.</param>
        private void AddRequestToQueue(Request request, RequestPriority priority) {
            if (request == null || (IsTestReader && request.Type != RequestType.EMVcoTest)) {
                return;
            }
            lock (requestQueueLock) {
                switch(priority) {
                        case RequestPriority.Low:
                            lowPriorityRequestQueue.AddLast(request);
                            break;
                        case RequestPriority.High:
                            requestQueue.AddFirst(request);
                            break;
                        case RequestPriority.Default:
                        default:
                            requestQueue.AddLast(request);
                            break;
                }
                waitHandle.Set();
            }
        }

        /// <summary>Gets the current request to look upon when asynchronous answers arrive from the Reader.</summary>
        private Request CurrentRequest { get; set; }
    }
}
