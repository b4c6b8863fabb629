using System;
using System.Collections.Generic;

namespace ReaderManagement
{
    /// <summary>
    /// This class wraps the firmware library
    /// </summary>
    public partial class RfidReader
    {
        #region Commands

        /// <summary>
        /// The member names carry the current in milliamps, ordered from lowest to highest; the
        /// underlying values are plain 0 to 3, so the numbers are not stored in the values
        /// themselves.
        /// </summary>
        public enum BatteryCurrent
        {
            mA0100,
            mA0500,
            mA0900,
            mA1500,
        }

        public enum NdefType
        {
            URL,
            TEL,
            URI,
            VCARD,
            MIME,
        }

        /// <summary>
        /// Members are ordered from Low to High, so the underlying values 0, 1 and 2 rise with
        /// priority, and Default is not the zero value.
        /// </summary>
        public enum RequestPriority
        {
            Low,
            Default,
            High,
        }

        /// <summary>
        /// You can pass extra arguments to an event handler. To do this
        /// you can simply extend the base class System.EventArgs.
        /// To parse the result of the request you can buffer some 
        /// information inside this class.
        /// NOTE : It's better to create a seperate EventArg class for each event that holds 
        /// variables and result information than to create a global class that holds the 
        /// information for multiple events!
        /// </summary>
        public class ReadConfigRegisterEventArgs : RequestEventArgs
        {
            /// <summary>
            /// Register is the address in the reader's configuration and Value the byte read from
            /// it; both are single bytes, so addresses above 255 cannot be expressed.
            /// </summary>
            public byte Register { get; set; }
            public byte Value { get; set; }
        }

        public class WriteConfigRegisterEventArgs : RequestEventArgs
        {
            /// <summary>
            /// Register and Value are filled before the write is sent; the success or failure of
            /// the write is reported through the RequestEventArgs base.
            /// </summary>
            public byte Register { get; set; }
            public byte Value { get; set; }
        }

        public class WriteDisplayEventArgs : RequestEventArgs
        {
            /// <summary>
            /// The content is set once in the constructor and cannot change afterwards, so the same
            /// args can be passed across threads without the text changing under the handler.
            /// </summary>
            public string Content { get; private set; }

            public WriteDisplayEventArgs(string content)
            {
                Content = content;
            }
        }

        public class GetBatteryChargeStateEventArgs : EventArgs
        {
            /// <summary>
            /// Both flags are nullable so that an unanswered or partly answered request leaves null
            /// instead of a false that would look like a real state.
            /// </summary>
            public bool? ChargingEnabled { get; set; }
            public bool? IsCharging { get; set; }
        }

        public class SetWriteTagToMemoryStateEventArgs : EventArgs
        {
            public bool Enable { get; set; }
        }

        public class GetWriteTagToMemoryStateEventArgs : EventArgs
        {
            /// <summary>
            /// Null means no answer has been received; false means the reader reported the feature
            /// as off.
            /// </summary>
            public bool? Enable { get; set; }
        }
       
        public class ReadTagFromMemoryEventArgs : EventArgs
        {
            /// <summary>
            /// Index is where reading starts and Count how many entries to read; for example Index
            /// 10 with Count 5 asks for entries 10 to 14.
            /// </summary>
            public uint Index { get; set; }
            public uint Count { get; set; }
        }

        /// <summary>
        /// Used over several batches: BatchSize is the number asked for each time, CurrentIndex
        /// where the next batch starts and LastBatchSize how many the last batch returned, with
        /// Result gathering the tags across batches.
        /// </summary>
        public class ReadAllTagsFromMemoryEventArgs : EventArgs
        {
            public uint BatchSize { get; set; }
            public uint CurrentIndex { get; set; }
            public uint LastBatchSize { get; set; }
            /// <summary>
            /// Not created here; whoever starts the read must set a list before tags are added, or
            /// adding throws on null.
            /// </summary>
            public List<String> Result { get; set; }
            /// <summary>
            /// Passed through untouched by this class so the caller can attach its own state to the
            /// request.
            /// </summary>
            public object Obj { get; set; }

        }

        public class GetReaderMemorySizeEventArgs : EventArgs
        {
            /// <summary>
            /// Null until the reader answers; a filled value is an amount, not a marker, so do not
            /// test for zero to mean unknown.
            /// </summary>
            public int? InternalMemoryUsed { get; set; }
            public int? InternalMemoryTotal { get; set; }
        }

        /// <summary>
        /// Explicit values start at 1, so a default WriteTagToMemoryMode, which is 0, matches
        /// neither member; code that reads this enum from a byte must not rely on 0 being valid.
        /// </summary>
        public enum WriteTagToMemoryMode
        {
            discard = 1,
            ringBuffer = 2,
        }

        public class SetWriteTagToMemoryModeEventArgs : EventArgs
        {
            public WriteTagToMemoryMode Mode { get; set; }
        }

        public class GetWriteTagToMemoryModeEventArgs : EventArgs
        {
            /// <summary>
            /// Null means the reader has not reported a mode yet, as opposed to
            /// SetWriteTagToMemoryModeEventArgs, where a mode is always given.
            /// </summary>
            public WriteTagToMemoryMode? Mode { get; set; }
        }

        public class SetWritePrepareEventArgs : RequestEventArgs
        {
            /// <summary>
            /// Index chooses the slot the prepared content goes to; the same index is used by
            /// GetWritePrepareEventArgs to read it back.
            /// </summary>
            public uint Index { get; set; }
            public string Content { get; set; }
        }

        public class GetWritePrepareEventArgs : RequestEventArgs
        {
            public uint Index { get; set; }
            public string Content { get; set; }

        }

        /// <summary>
        /// Has no fields of its own because clearing needs no arguments; only the outcome from
        /// RequestEventArgs is used.
        /// </summary>
        public class ClearWritePrepareEventArgs : RequestEventArgs
        {
        
        }

        public class GetDeviceTimeEventArgs : RequestEventArgs
        {
            /// <summary>
            /// Null until the reader reports its clock; SetDeviceTimeEventArgs uses a plain
            /// DateTime because a value to set is always given.
            /// </summary>
            public DateTime? Time { get; set; }
        }

        public class SetDeviceTimeEventArgs : EventArgs
        {
            public DateTime Time { get; set; }            
        }

        public class GetOptionFlagEventArgs : RequestEventArgs
        {
            /// <summary>
            /// Null means the flag has not been read yet; false means the reader reported it as
            /// cleared.
            /// </summary>
            public bool? IsSet { get; set; }
        }

        public class SetOptionFlagEventArgs : EventArgs
        {
            public bool IsSet { get; set; }            
        }

        public class FillLevelCalibrationEventArgs : EventArgs
        {
            /// <summary>
            /// Fixed at construction, so the calibration point, Empty or Full, cannot change while
            /// the request is in progress.
            /// </summary>
            public SensorCalibration Calibration { get; private set; }
            public FillLevelCalibrationEventArgs(SensorCalibration calibration)
            {
                Calibration = calibration;
            }
        }

        public enum SensorCalibration
        {
            Empty,
            Full,
        }

        /// <summary>
        /// Private because it only collects the raw answer before a FillLevelEventArgs is built
        /// from it; its unset fields hold int.MinValue, not zero.
        /// </summary>
        private class GetFillLevelRequestAnswer
        {
            public GetFillLevelRequestAnswer()
            {
                // int.MinValue marks a field that no answer has filled yet, so a reading that was
                // never parsed can be told apart from a real zero level or zero cycles.
                FillLevel = int.MinValue;
                Cycles = int.MinValue;
            }

            public int FillLevel { get; set; }
            public int Cycles { get; set; }
        }

        public class FillLevelEventArgs : EventArgs
        {
            /// <summary>
            /// Both values are fixed at construction and have private setters, so handlers on the
            /// GUI thread get a snapshot that the reader thread can no longer change.
            /// </summary>
            public FillLevelEventArgs( int fillLevel, int cycles)
            {
                FillLevel = fillLevel;
                Cycles = cycles;
            }

            public int FillLevel { get; private set; }
            public int Cycles { get; private set; }
        }
        #region setIsoModesSuccessful
        /// <summary>
        /// Occures after a succesful setIsoModesSuccessful execution 
        /// </summary>
        public event EventHandler setIsoModesSuccessful;
        /// <summary>
        /// Raised only on the GUI thread through TriggerEventInGuiContext, so handlers can update
        /// controls directly; derived classes that override this must call the base method or the
        /// event is lost.
        /// </summary>
        protected virtual void OnSetIsoModesSuccessful()
        {
            TriggerEventInGuiContext(setIsoModesSuccessful);
        }
        #endregion setIsoModesSuccessful

        #region setIsoModesFailed
        /// <summary>
        /// Occures after a failed setIsoModesSuccessful execution 
        /// </summary>
        public event EventHandler setIsoModesFailed;
        protected virtual void OnSetIsoModesFailed()
        {
            TriggerEventInGuiContext(setIsoModesFailed);
        }
        #endregion setIsoModesFailed

        #region updateIsoModesSuccessful
        /// <summary>
        /// Occures after a succesful updateIsoModesSuccessful execution 
        /// </summary>
        public event EventHandler updateIsoModesSuccessful;
        protected virtual void OnUpdateIsoModesSuccessful()
        {
            TriggerEventInGuiContext(updateIsoModesSuccessful);
        }
        #endregion updateIsoModesSuccessful

        #region updateIsoModesFailed
        /// <summary>
        /// Occures after a failed updateIsoModesSuccessful execution 
        /// </summary>
        public event EventHandler updateIsoModesFailed;
        protected virtual void OnUpdateIsoModesFailed()
        {
            TriggerEventInGuiContext(updateIsoModesFailed);
        }
        #endregion updateIsoModesFailed

        #region getReaderInformationsSuccessful
        /// <summary>
        /// Occures after a succesful getReaderInformations request
        /// </summary>
        public event EventHandler getReaderInformationsSuccessful;
        protected virtual void OnGetReaderInformationsSuccessful()
        {
            TriggerEventInGuiContext(getReaderInformationsSuccessful);
        }
        #endregion getReaderInformationsSuccessful

        #region getReaderInformationsFailed
        /// <summary>
        /// Occures after a failed getReaderInformations request
        /// </summary>
        public event EventHandler getReaderInformationsFailed;
        protected virtual void OnGetReaderInformationsFailed()
        {
            TriggerEventInGuiContext(getReaderInformationsFailed);
        }
        #endregion getReaderInformationsFailed

        #region readerResetSuccessful
        /// <summary>
        /// Occures after a reader reset event
        /// </summary>
        public event EventHandler readerResetSuccessful;
        protected virtual void OnReaderResetSuccessful()
        {
            TriggerEventInGuiContext(readerResetSuccessful);
        }
        #endregion readerResetSuccessful

        #region readerIsCurrentlyBusy
        /// <summary>
        /// Occures after a reader operation could not be executed because device was busy
        /// </summary>
        public event EventHandler readerIsCurrentlyBusy;
        /// <summary>
        /// Raised instead of a failure event when the reader could not start the command, so the UI
        /// can retry later rather than treat it as an error.
        /// </summary>
        protected virtual void OnReaderIsCurrentlyBusy()
        {
            TriggerEventInGuiContext(readerIsCurrentlyBusy);
        }
        #endregion readerIsCurrentlyBusy

        #region activateAntennaSuccessful
        /// <summary>
        /// Occures after a successful activateAntannaSuccessful execution 
        /// </summary>
        public event EventHandler activateAntennaSuccessful;
        protected virtual void OnActivateAntennaSuccessful()
        {
            TriggerEventInGuiContext(activateAntennaSuccessful);
        }
        #endregion activateAntennaSuccessful

        #region activateAntennaFailed
        /// <summary>
        /// Occures after a failed ActateAntannaSuccesful execution 
        /// </summary>
        public event EventHandler activateAntennaFailed;
        protected virtual void OnActivateAntennaFailed()
        {
            TriggerEventInGuiContext(activateAntennaFailed);
        }
        #endregion activateAntennaFailed

        #region trfStandbySuccessful
        /// <summary>
        /// Occures after a successful trfStandbySuccessful request
        /// </summary>
        public event EventHandler trfStandbySuccessful;
        protected virtual void OnTrfStandbySuccessful()
        {
            TriggerEventInGuiContext(trfStandbySuccessful);
        }
        #endregion trfStandbySuccessful

        #region trfStandbyFailed
        /// <summary>
        /// Occures after a failed trfStandbySuccessful request
        /// </summary>
        public event EventHandler trfStandbyFailed;
        protected virtual void OnTrfStandbyFailed()
        {
            TriggerEventInGuiContext(trfStandbyFailed);
        }
        #endregion trfStandbyFailed

        #region trfWakeUpSuccessful
        /// <summary>
        /// Occures after a successful trfWakeUpSuccessful request
        /// </summary>
        public event EventHandler trfWakeUpSuccessful;
        protected virtual void OnTrfWakeUpSuccessful()
        {
            TriggerEventInGuiContext(trfWakeUpSuccessful);
        }
        #endregion trfWakeUpSuccessful

        #region trfWakeUpFailed
        /// <summary>
        /// Occures after a failed trfWakeUpSuccessful request
        /// </summary>
        public event EventHandler trfWakeUpFailed;
        protected virtual void OnTrfWakeUpFailed()
        {
            TriggerEventInGuiContext(trfWakeUpFailed);
        }
        #endregion trfWakeUpFailed

        #region getChallengeFailed
        /// <summary>
        /// Occures after a failed getChallengeFailed request
        /// </summary>
        public event EventHandler getChallengeFailed;
        /// <summary>
        /// This request has only a failure event here; a successful challenge is reported
        /// elsewhere, if at all.
        /// </summary>
        protected virtual void OnGetChallengeFailed()
        {
            TriggerEventInGuiContext(getChallengeFailed);
        }
        #endregion getChallengeFailed

        #region selectIso14443ASuccessful
        /// <summary>
        /// Occures after a SelectIso14443ASuccessful execution 
        /// </summary>
        public event EventHandler selectIso14443ASuccessful;
        protected virtual void OnSelectIso14443ASuccessful()
        {
            TriggerEventInGuiContext(selectIso14443ASuccessful);
        }
        #endregion selectIso14443ASuccessful

        #region selectIso14443AFailed
        /// <summary>
        /// Occures after a SelectIso14443AFailed execution 
        /// </summary>
        public event EventHandler selectIso14443AFailed;
        protected virtual void OnSelectIso14443AFailed()
        {
            TriggerEventInGuiContext(selectIso14443AFailed);
        }
        #endregion selectIso14443AFailed

        #region transceiveIso14443AFailed
        /// <summary>
        /// Occures after a failed transceiveIso14443AFailed execution 
        /// </summary>
        public event EventHandler transceiveIso14443AFailed;
        /// <summary>
        /// Only failures of a transceive are raised here; successful answers carry data and are not
        /// reported through this event.
        /// </summary>
        protected virtual void OnTransceiveIso14443AFailed()
        {
            TriggerEventInGuiContext(transceiveIso14443AFailed);

        }
        #endregion transceiveIso14443AFailed

        #region emvCoTestStarted
        /// <summary>
        /// Occures after a emvCoTestStarted execution 
        /// </summary>
        public event EventHandler emvCoTestStarted;
        /// <summary>
        /// Raised when the test starts and again as emvCoTestSuccessful when it passes; no failure
        /// event exists for it in this file.
        /// </summary>
        protected virtual void OnEmvCoTestStarted()
        {
            TriggerEventInGuiContext(emvCoTestStarted);

        }
        #endregion emvCoTestStarted

        #region emvCoTestSuccessful
        /// <summary>
        /// Occures after a emvCoTestSuccessful execution 
        /// </summary>
        public event EventHandler emvCoTestSuccessful;
        protected virtual void OnEmvCoTestSuccessful()
        {
            TriggerEventInGuiContext(emvCoTestSuccessful);

        }
        #endregion emvCoTestSuccessful

        #region changeBatteryCurrentSuccessful
        /// <summary>
        /// Occures after a changeBatteryCurrentSuccessful execution 
        /// </summary>
        public event EventHandler changeBatteryCurrentSuccessful;
        protected virtual void OnChangeBatteryCurrentSuccessful()
        {
            TriggerEventInGuiContext(changeBatteryCurrentSuccessful);

        }
        #endregion changeBatteryCurrentSuccessful

        #region changeBatteryCurrentFailed
        /// <summary>
        /// Occures after a changeBatteryCurrentFailed execution 
        /// </summary>
        public event EventHandler changeBatteryCurrentFailed;
        protected virtual void OnChangeBatteryCurrentFailed()
        {
            TriggerEventInGuiContext(changeBatteryCurrentFailed);

        }
        #endregion changeBatteryCurrentFailed

        #region changeBatteryChargeStateSuccessful
        /// <summary>
        /// Occures after a changeBatteryChargeStateSuccessful execution 
        /// </summary>
        public event EventHandler changeBatteryChargeStateSuccessful;
        protected virtual void OnChangeBatteryChargeStateSuccessful()
        {
            TriggerEventInGuiContext(changeBatteryChargeStateSuccessful);

        }
        #endregion changeBatteryChargeStateSuccessful

        #region changeBatteryChargeStateFailed
        /// <summary>
        /// Occures after a changeBatteryChargeStateFailed execution 
        /// </summary>
        public event EventHandler changeBatteryChargeStateFailed;
        protected virtual void OnChangeBatteryChargeStateFailed()
        {
            TriggerEventInGuiContext(changeBatteryChargeStateFailed);

        }
        #endregion changeBatteryChargeStateFailed

        #region getBatteryVoltageSuccessful
        /// <summary>
        /// Occures after a getBatteryVoltageSuccessful request
        /// </summary>
        public event IntegerEventHandler getBatteryVoltageSuccessful;
        /// <summary>
        /// Uses Post directly instead of TriggerEventInGuiContext because the handler needs the
        /// IntegerEventArgs with the value read; the other battery getters below follow the same
        /// pattern.
        /// </summary>
        protected virtual void OnGetBatteryVoltageSuccessful(IntegerEventArgs e)
        {
            if (getBatteryVoltageSuccessful != null)
            {
                // The handler is read again inside the posted lambda, so a subscriber that
                // detaches between this null check and the GUI thread running the post is not
                // called, and a field left null there is skipped. The same holds for every Post
                // block in this file.
                guiSynchContext.Post(innerArgs =>
                {
                    // The lambda uses the captured e rather than innerArgs, so the state argument
                    // of Post is not what handlers see; both refer to the same object, and a
                    // caller that changes e after this call changes what the handler reads.
                    getBatteryVoltageSuccessful?.Invoke(this, e);
                }, e);
            }
        }
        #endregion getBatteryVoltageSuccessful

        #region getBatteryVoltageFailed
        /// <summary>
        /// Occures after a failed getBatteryVoltageFailed request
        /// </summary>
        public event EventHandler getBatteryVoltageFailed;
        protected virtual void OnGetBatteryVoltageFailed()
        {
            TriggerEventInGuiContext(getBatteryVoltageFailed);
        }
        #endregion getBatteryVoltageFailed

        #region getBatteryCurrentSuccessful
        /// <summary>
        /// Occures after a getBatteryCurrentSuccessful request
        /// </summary>
        public event IntegerEventHandler getBatteryCurrentSuccessful;
        protected virtual void OnGetBatteryCurrentSuccessful(IntegerEventArgs e)
        {
            if (getBatteryCurrentSuccessful != null)
            {
                guiSynchContext.Post(innerArgs =>
                {
                    getBatteryCurrentSuccessful?.Invoke(this, e);
                }, e);
            }
        }
        #endregion getBatteryCurrentSuccessful

        #region getBatteryCurrentFailed
        /// <summary>
        /// Occures after a failed getBatteryCurrentFailed request
        /// </summary>
        public event EventHandler getBatteryCurrentFailed;
        protected virtual void OnGetBatteryCurrentFailed()
        {
            TriggerEventInGuiContext(getBatteryCurrentFailed);
        }
        #endregion getBatteryCurrentFailed

        #region getBatteryCapacitySuccessful
        /// <summary>
        /// Occures after a getBatteryCapacitySuccessful request
        /// </summary>
        public event IntegerEventHandler getBatteryCapacitySuccessful;
        protected virtual void OnGetBatteryCapacitySuccessful(IntegerEventArgs e)
        {
            if (getBatteryCapacitySuccessful != null)
            {
                guiSynchContext.Post(innerArgs =>
                {
                    getBatteryCapacitySuccessful?.Invoke(this, e);
                }, e);
            }
        }
        #endregion getBatteryCapacitySuccessful

        #region getBatteryCapacityFailed
        /// <summary>
        /// Occures after a failed getBatteryCapacityFailed request
        /// </summary>
        public event EventHandler getBatteryCapacityFailed;
        protected virtual void OnGetBatteryCapacityFailed()
        {
            TriggerEventInGuiContext(getBatteryCapacityFailed);
        }
        #endregion getBatteryCapacityFailed

        #region getBatteryPercentSuccessful
        /// <summary>
        /// Occures after a getBatteryPercentSuccessful request
        /// </summary>
        public event IntegerEventHandler getBatteryPercentSuccessful;
        protected virtual void OnGetBatteryPercentSuccessful(IntegerEventArgs e)
        {
            if (getBatteryPercentSuccessful != null)
            {
                guiSynchContext.Post(innerArgs =>
                {
                    getBatteryPercentSuccessful?.Invoke(this, e);
                }, e);
            }
        }
        #endregion getBatteryPercentSuccessful

        #region getBatteryPercentFailed
        /// <summary>
        /// Occures after a failed getBatteryPercentFailed request
        /// </summary>
        public event EventHandler getBatteryPercentFailed;
        protected virtual void OnGetBatteryPercentFailed()
        {
            TriggerEventInGuiContext(getBatteryPercentFailed);
        }
        #endregion getBatteryPercentFailed

        #region getBatteryTimeRemainingSuccessful
        /// <summary>
        /// Occures after a getBatteryTimeRemainingSuccessful request
        /// </summary>
        public event IntegerEventHandler getBatteryTimeRemainingSuccessful;
        protected virtual void OnGetBatteryTimeRemainingSuccessful(IntegerEventArgs e)
        {
            if (getBatteryTimeRemainingSuccessful != null)
            {
                guiSynchContext.Post(innerArgs =>
                {
                    getBatteryTimeRemainingSuccessful?.Invoke(this, e);
                }, e);
            }
        }
        #endregion getBatteryTimeRemainingSuccessful

        #region getBatteryTimeRemainingFailed
        /// <summary>
        /// Occures after a failed getBatteryTimeRemainingFailed request
        /// </summary>
        public event EventHandler getBatteryTimeRemainingFailed;
        protected virtual void OnGetBatteryTimeRemainingFailed()
        {
            TriggerEventInGuiContext(getBatteryTimeRemainingFailed);
        }
        #endregion getBatteryTimeRemainingFailed

        #region setSigningKeySuccessful
        /// <summary>
        /// Occures after a SetSigningKeySuccessful execution 
        /// </summary>
        public event EventHandler setSigningKeySuccessful;
        protected virtual void OnSetSigningKeySuccessful()
        {
            TriggerEventInGuiContext(setSigningKeySuccessful);
        }
        #endregion setSigningKeySuccessful

        #region setSigningKeyFailed
        /// <summary>
        /// Occures after a SetSigningKeyFailed execution 
        /// </summary>
        public event StringEventHandler setSigningKeyFailed;
        /// <summary>
        /// Unlike the other failure events, this one carries a string so the handler can be told
        /// why setting the key failed; it is posted the same way as the success events that carry
        /// data.
        /// </summary>
        protected virtual void OnSetSigningKeyFailed(StringEventArgs e)
        {
            if (setSigningKeyFailed != null)
            {
                guiSynchContext.Post(innerArgs =>
                {
                    setSigningKeyFailed?.Invoke(this, e);
                }, e);
            }
        }
        #endregion setSigningKeyFailed

        #region signTransponderSuccessful
        /// <summary>
        /// Occures after a SignTransponderSuccessful execution 
        /// </summary>
        public event StringEventHandler signTransponderSuccessful;
        /// <summary>
        /// The result string goes to the handler with the event, so the UI does not have to query
        /// the reader again.
        /// </summary>
        protected virtual void OnSignTransponderSuccessful(StringEventArgs e)
        {
            if (signTransponderSuccessful != null)
            {
                guiSynchContext.Post(innerArgs =>
                {
                    signTransponderSuccessful?.Invoke(this, e);
                }, e);
            }
        }
        #endregion signTransponderSuccessful

        #region signTransponderFailed
        /// <summary>
        /// Occures after a SignTransponderFailed execution 
        /// </summary>
        public event StringEventHandler signTransponderFailed;
        protected virtual void OnSignTransponderFailed(StringEventArgs e)
        {
            if (signTransponderFailed != null)
            {
                guiSynchContext.Post(innerArgs =>
                {
                    signTransponderFailed?.Invoke(this, e);
                }, e);
            }
        }
        #endregion signTransponderFailed

        #region verifyTransponderSuccessful
        /// <summary>
        /// Occures after a VerifyTransponderSuccessful execution 
        /// </summary>
        public event StringEventHandler verifyTransponderSuccessful;
        protected virtual void OnVerifyTransponderSuccessful(StringEventArgs e)
        {
            if (verifyTransponderSuccessful != null)
            {
                guiSynchContext.Post(innerArgs =>
                {
                    verifyTransponderSuccessful?.Invoke(this, e);
                }, e);
            }
        }
        #endregion verifyTransponderSuccessful

        #region verifyTransponderFailed
        /// <summary>
        /// Occures after a VerifyTransponderFailed execution 
        /// </summary>
        public event StringEventHandler verifyTransponderFailed;
        protected virtual void OnVerifyTransponderFailed(StringEventArgs e)
        {
            if (verifyTransponderFailed != null)
            {
                guiSynchContext.Post(innerArgs =>
                {
                    verifyTransponderFailed?.Invoke(this, e);
                }, e);
            }
        }
        #endregion verifyTransponderFailed

        #endregion
    }
}
