using System;
using System.Threading;
using System.ServiceModel;
namespace ReaderManagement
{
    public partial class RfidReader
    {
        /// <summary>
        /// Raises the <see cref="E:TagChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.TagChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void OnTagChanged(TagChangedEventArgs e)
        {
            // The demo flags are read under demoModeLock so demoMode and showTags are checked as
            // one consistent pair. Post only queues the callback, so subscriber code never runs
            // while this lock is held.
            lock (demoModeLock)
            {
                // In demo mode with showTags off, real tag changes are dropped here and
                // subscribers never see them. Outside demo mode, showTags has no effect.
                if (demoMode && !showTags)
                {
                    // demo mode and showTags is false
                    return;
                }

                // Subscribers are only looked up when something is actually being posted, so the
                // UI queue gets no work when nobody listens.
                if (null != tagChangedEvent)
                {
                    // Post is asynchronous, so this method returns before any handler runs.
                    // Handlers run later on whatever thread guiSynchContext dispatches to, usually
                    // the UI thread.
                    SynchronizationContext uiContext = guiSynchContext;
                    // The lambda reads the TagChanged field again when the queued callback
                    // executes. The handlers invoked are the ones subscribed at that moment, not
                    // the ones seen by the null check above. The same event args object is shared
                    // with the raiser, so changes made to it after posting are visible to the
                    // handlers.
                    uiContext.Post(innerArgs => { tagChangedEvent?.Invoke(this, e); }, e);
                }
            }

        }

        /// <summary>
        /// Occurs when [TransceiveIso14443ASuccessful event].
        /// </summary>
        public event ReaderManagement.ByteArrayEventHandler transceiveIso14443ASuccessful;

        /// <summary>
        /// Raises the <see cref="E:TransceiveIso14443ASuccessful"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.ByteArrayEventArgs"/> instance containing the event data.</param>
        protected virtual void OnTransceiveIso14443ASuccessful(ByteArrayEventArgs e)
        {
            // This follows the same pattern as every typed On... method below: check for
            // subscribers, then post the invocation to the UI context.
            if (null != transceiveIso14443ASuccessful)
            {
                SynchronizationContext uiContext = guiSynchContext;
                // The state argument passed to Post is not used inside the lambda; the event args
                // are captured by the closure instead.
                uiContext.Post(innerArgs => { transceiveIso14443ASuccessful?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Raises the <see cref="E:TagChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.TagChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void OnTagChangedDemo(TagChangedEventArgs e)
        {
            // This is the demo-mode counterpart of OnTagChanged. It skips both the demoModeLock
            // and the showTags filter, so demo-generated tag changes always reach subscribers.
            if (null != tagChangedEvent)
            {
                SynchronizationContext uiContext = guiSynchContext;
                // This raises the same TagChanged event, so subscribers cannot tell demo changes
                // from real ones.
                uiContext.Post(innerArgs => { tagChangedEvent?.Invoke(this, e); }, e);
            }
        }



        /// <summary>
        /// Occurs when [ReadSelectedTagMemorySuccessful event].
        /// </summary>
        public event ReaderManagement.TagMemoryChangedEventHandler readSelectedTagMemorySuccessful;

        /// <summary>
        /// Raises the <see cref="E:ReadSelectedTagMemorySuccessful"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.TagMemoryChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void OnReadSelectedTagMemorySuccessful(TagMemoryChangedEventArgs e)
        {
            // Memory read results are delivered to handlers later on the UI context, not on the
            // thread that finished the read.
            if (null != readSelectedTagMemorySuccessful)
            {

                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { readSelectedTagMemorySuccessful?.Invoke(this, e); }, e);
            }
        }


        /// <summary>
        /// Occurs when [ReadSelectedTagMemoryFailed event].
        /// </summary>
        public event ReaderManagement.StringEventHandler readSelectedTagMemoryFailed;

        /// <summary>
        /// Raises the <see cref="E:ReadSelectedTagMemoryFailed"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.StringEventArgs"/> instance containing the event data.</param>
        protected virtual void OnReadSelectedTagMemoryFailed(StringEventArgs e)
        {
            // Failure events carry only a StringEventArgs, so any failure detail reaches
            // subscribers as text.
            if (null != readSelectedTagMemoryFailed)
            {

                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { readSelectedTagMemoryFailed?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [WriteSelectedTagMemorySuccessful event].
        /// </summary>
        public event ReaderManagement.WriteMemoryContentEventHandler writeSelectedTagMemorySuccessful;

        /// <summary>
        /// Raises the <see cref="E:WriteSelectedTagMemorySuccessful"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.MemoryContentArgs"/> instance containing the event data.</param>
        protected virtual void OnWriteSelectedTagMemorySuccessful(MemoryContentArgs e)
        {
            // The write success and write failure events share one handler type, so a single
            // method can subscribe to both.
            if (null != writeSelectedTagMemorySuccessful)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { writeSelectedTagMemorySuccessful?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [WriteSelectedTagMemoryFailed event].
        /// </summary>
        public event ReaderManagement.WriteMemoryContentEventHandler writeSelectedTagMemoryFailed;

        /// <summary>
        /// Raises the <see cref="E:WriteSelectedTagMemoryFailed"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.MemoryContentArgs"/> instance containing the event data.</param>
        protected virtual void OnWriteSelectedTagMemoryFailed(MemoryContentArgs e)
        {
            if (null != writeSelectedTagMemoryFailed)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { writeSelectedTagMemoryFailed?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [ReadWriteTagMemRowProgess event].
        /// </summary>
        public event ReaderManagement.ReadWriteTagMemRowProgressEventHandler readWriteTagMemRowProgess;

        /// <summary>
        /// Raises the <see cref="E:ReadWriteTagMemRowProgress"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.ReadWriteTagMemProgressEventArgs"/> instance containing the event data.</param>
        protected virtual void OnReadWriteTagMemRowProgress(ReadWriteTagMemProgressEventArgs e)
        {
            // Progress events are queued one Post per call. Under a busy UI context they can
            // arrive in bursts, but they keep the order in which they were raised.
            if (null != readWriteTagMemRowProgess)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { readWriteTagMemRowProgess?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [ReflectSuccessful event].
        /// </summary>
        public event ReaderManagement.ReflectEventHandler reflectSuccessful;

        /// <summary>
        /// Raises the <see cref="E:ReflectSuccessful"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.ReflectEventArgs"/> instance containing the event data.</param>
        protected virtual void OnReflectSuccessful(ReflectEventArgs e)
        {
            // This event and reflectFailed share ReflectEventHandler; only the event they arrive
            // on tells the outcome apart.
            if (null != reflectSuccessful)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { reflectSuccessful?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [ReflectFailed event].
        /// </summary>
        public event ReaderManagement.ReflectEventHandler reflectFailed;

        /// <summary>
        /// Raises the <see cref="E:ReflectFailed"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.ReflectEventArgs"/> instance containing the event data.</param>
        protected virtual void OnReflectFailed(ReflectEventArgs e)
        {
            if (null != reflectFailed)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { reflectFailed?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [ReceivedErrorMessage event].
        /// </summary>
        public event ReaderManagement.StringEventHandler receivedErrorMessage;

        /// <summary>
        /// Raises the <see cref="E:ReceivedErrorMessage"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.StringEventArgs"/> instance containing the event data.</param>
        protected virtual void OnReceivedErrorMessage(StringEventArgs e)
        {
            // Error messages are posted asynchronously like every other event, so they may appear
            // after events raised later on other threads.
            if (null != receivedErrorMessage)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { receivedErrorMessage?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [ReadRegisterSuccessful event].
        /// </summary>
        public event ReaderManagement.ReadRegisterEventHandler readRegisterSuccessful;

        /// <summary>
        /// Raises the <see cref="E:ReadRegisterSuccessful"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.ReadRegisterEventArgs"/> instance containing the event data.</param>
        protected virtual void OnReadRegisterSuccessful(ReadRegisterEventArgs e)
        {
            // The args object is handed by reference to the UI thread and is not copied before
            // posting.
            if (null != readRegisterSuccessful)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { readRegisterSuccessful?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [GetLEDStateSingleSuccessful event].
        /// </summary>
        public event ReaderManagement.GetLEDStateSingleEventHandler getLEDStateSingleSuccessful;

        /// <summary>
        /// Raises the <see cref="E:GetLEDStateSuccessful"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.LEDStateSingleEventArgs"/> instance containing the event data.</param>
        protected virtual void OnGetLEDStateSuccessful(LEDStateSingleEventArgs e)
        {
            // setLEDStateSuccessful and setLEDStateFailed reuse GetLEDStateSingleEventHandler, so
            // the get and set handlers have the same shape.
            if (null != getLEDStateSingleSuccessful)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { getLEDStateSingleSuccessful?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [GetAllLEDStatesSuccessful event].
        /// </summary>
        public event ReaderManagement.GetAllLEDStatesEventHandler getAllLEDStatesSuccessful;

        /// <summary>
        /// Raises the <see cref="E:GetAllLEDStatesSuccessful"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.LEDStatesEventArgs"/> instance containing the event data.</param>
        protected virtual void OnGetAllLEDStatesSuccessful(LEDStatesEventArgs e)
        {
            if (null != getAllLEDStatesSuccessful)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { getAllLEDStatesSuccessful?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [SetLEDStateSuccessful event].
        /// </summary>
        public event ReaderManagement.GetLEDStateSingleEventHandler setLEDStateSuccessful;

        /// <summary>
        /// Raises the <see cref="E:SetLEDStateSuccessful"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.LEDStateSingleEventArgs"/> instance containing the event data.</param>
        protected virtual void OnSetLEDStateSuccessful(LEDStateSingleEventArgs e)
        {
            // This notification is not filtered by demo mode; only TagChanged is.
            if (null != setLEDStateSuccessful)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { setLEDStateSuccessful?.Invoke(this, e); }, e);
            }

        }

        /// <summary>
        /// Occurs when [SetLEDStateFailed event].
        /// </summary>
        public event ReaderManagement.GetLEDStateSingleEventHandler setLEDStateFailed;

        /// <summary>
        /// Raises the <see cref="E:SetLEDStateFailed"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.LEDStateSingleEventArgs"/> instance containing the event data.</param>
        protected virtual void OnSetLEDStateFailed(LEDStateSingleEventArgs e)
        {
            if (null != setLEDStateFailed)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { setLEDStateFailed?.Invoke(this, e); }, e);
            }

        }

        /// <summary>
        /// Occurs when [GetChallengeSuccessful event].
        /// </summary>
        public event ReaderManagement.StringEventHandler getChallengeSuccessful;

        /// <summary>
        /// Raises the <see cref="E:GetChallengeSuccessful"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.StringEventArgs"/> instance containing the event data.</param>
        protected virtual void OnGetChallengeSuccessful(StringEventArgs e)
        {
            // The challenge result is delivered as a string through the UI context.
            if (null != getChallengeSuccessful)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { getChallengeSuccessful?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Occurs when [EmvCoTestFailed event].
        /// </summary>
        public event ReaderManagement.StringEventHandler emvCoTestFailed;

        /// <summary>
        /// Raises the <see cref="E:EmvCoTestFailed"/> event.
        /// </summary>
        /// <param name="e">The <see cref="ReaderManagement.StringEventArgs"/> instance containing the event data.</param>
        protected virtual void OnEmvCoTestFailed(StringEventArgs e)
        {
            // EmvCo test failures are reported through the same string event pattern as the other
            // failures.
            if (null != emvCoTestFailed)
            {
                SynchronizationContext uiContext = guiSynchContext;
                uiContext.Post(innerArgs => { emvCoTestFailed?.Invoke(this, e); }, e);
            }
        }


        // Wraps event invocations inside a SynchronizationContext supplied by the application.
        protected virtual void TriggerEventInGuiContext(EventHandler eventHandler)
        {
            // The delegate arrives here by value, so the subscriber list is fixed when the caller
            // passes the event field in. Later subscribe or unsubscribe calls do not affect this
            // post.
            if (eventHandler != null)
            {
                // This helper always posts through guiSynchContext and has no fallback path for
                // running handlers directly.
                SynchronizationContext uiContext = guiSynchContext;
                // Parameterless events always get EventArgs.Empty, so subscribers receive no
                // payload and must query the reader for state.
                uiContext.Post(innerArgs => { eventHandler(this, EventArgs.Empty); }, null);
            }
        }

        // Wraps event invocations inside a SynchronizationContext supplied by the application.
        protected void TriggerEventInContext<T>(EventHandler<T> eventHandler, T args) where T : EventArgs
        {
            // With no subscribers, nothing is posted and nothing runs.
            if (eventHandler != null)
            {
                // Unlike TriggerEventInGuiContext, this helper accepts a missing context.
                if (guiSynchContext != null)
                {
                    SynchronizationContext uiContext = guiSynchContext;
                    // When a context is present, delivery is asynchronous and runs on the
                    // context's thread.
                    uiContext.Post(innerArgs => { eventHandler(this, args); }, args);
                }
                else
                {
                    // Without a context, handlers run synchronously on the caller's thread before
                    // this method returns. An exception from a handler then propagates to the
                    // raiser.
                    eventHandler(this, args);
                }
            }
        }




        /// <summary>
        /// Occurs when [GetLEDStateSingleFailed event].
        /// </summary>
        public event EventHandler getLEDStateSingleFailed;


        /// <summary>
        /// Raises the <see cref="E:GetLEDStateFailed"/> event.
        /// </summary>
        protected virtual void OnGetLEDStateSingleFailed()
        {
            // Every parameterless On... method below delegates to TriggerEventInGuiContext, so
            // each of them posts to the UI context and carries no event data.
            TriggerEventInGuiContext(getLEDStateSingleFailed);
        }

        /// <summary>
        /// Occurs when [GetAllLEDStatesFailed event].
        /// </summary>
        public event EventHandler getAllLEDStatesFailed;


        /// <summary>
        /// Raises the <see cref="E:GetAllLEDStatesFailed"/> event.
        /// </summary>
        protected virtual void OnGetAllLEDStatesFailed()
        {
            TriggerEventInGuiContext(getAllLEDStatesFailed);
        }

        /// <summary>
        /// Occurs when ISO15693 [SwitchModeSuccessful event].
        /// </summary>
        public event EventHandler switchModeSuccessful;


        /// <summary>
        /// Raises the <see cref="E:SwitchModeSuccessful"/> event.
        /// </summary>
        protected virtual void OnSwitchModeSuccessful()
        {
            // Success and failure of a mode switch are separate events, and a caller waiting for
            // the result needs to subscribe to both.
            TriggerEventInGuiContext(switchModeSuccessful);
        }

        /// <summary>
        /// Occurs when ISO15693 [SwitchModeFailed event].
        /// </summary>
        public event EventHandler switchModeFailed;


        /// <summary>
        /// Raises the <see cref="E:SwitchModeFailed"/> event.
        /// </summary>
        protected virtual void OnSwitchModeFailed()
        {
            TriggerEventInGuiContext(switchModeFailed);
        }


        /// <summary>
        /// Occurs when ISO15693 [TagSystemInformationReceived event].
        /// </summary>
        public event EventHandler tagSystemInformationReceived;


        /// <summary>
        /// Raises the <see cref="E:TagSystemInformationReceived"/> event.
        /// </summary>
        protected virtual void OnTagSystemInformationReceived()
        {
            // Only the fact that system information arrived is signalled here; the data itself has
            // to be read from the reader.
            TriggerEventInGuiContext(tagSystemInformationReceived);
        }


        /// <summary>
        /// Occurs when ISO15693 [TagSystemInformationNotReceived event].
        /// </summary>
        public event EventHandler tagSystemInformationNotReceived;


        /// <summary>
        /// Raises the <see cref="E:TagSystemInformationNotReceived"/> event.
        /// </summary>
        protected virtual void OnTagSystemInformationNotReceived()
        {
            TriggerEventInGuiContext(tagSystemInformationNotReceived);
        }


        /// <summary>
        /// Occurs when [ReadTagMemorySuccessful event].
        /// </summary>
        public event EventHandler readTagMemorySuccessful;


        /// <summary>
        /// Raises the <see cref="E:ReadTagMemorySuccessful"/> event.
        /// </summary>
        protected virtual void OnReadTagMemorySuccessful()
        {
            TriggerEventInGuiContext(readTagMemorySuccessful);
        }

        /// <summary>
        /// Occurs when [ReadTagMemoryFailed event].
        /// </summary>
        public event EventHandler readTagMemoryFailed;


        /// <summary>
        /// Raises the <see cref="E:ReadTagMemoryFailed"/> event.
        /// </summary>
        protected virtual void OnReadTagMemoryFailed()
        {
            TriggerEventInGuiContext(readTagMemoryFailed);
        }


        /// <summary>
        /// Occurs when [InventoryScanComplete event].
        /// </summary>
        public event EventHandler inventoryScanComplete;


        /// <summary>
        /// Raises the <see cref="E:InventoryScanComplete"/> event.
        /// </summary>
        protected virtual void OnInventoryScanComplete()
        {
            // The scan-complete notification is queued behind any tag-change posts already pending
            // on the UI context.
            TriggerEventInGuiContext(inventoryScanComplete);
        }

        /// <summary>
        /// Occurs when [WriteTagMemorySuccessful event].
        /// </summary>
        public event EventHandler writeTagMemorySuccessful;


        /// <summary>
        /// Raises the <see cref="E:WriteTagMemorySuccessful"/> event.
        /// </summary>
        protected virtual void OnWriteTagMemorySuccessful()
        {
            TriggerEventInGuiContext(writeTagMemorySuccessful);
        }


        /// <summary>
        /// Occurs when [WriteTagMemoryFailed event].
        /// </summary>
        public event EventHandler writeTagMemoryFailed;


        /// <summary>
        /// Raises the <see cref="E:WriteTagMemoryFailed"/> event.
        /// </summary>
        protected virtual void OnWriteTagMemoryFailed()
        {
            TriggerEventInGuiContext(writeTagMemoryFailed);
        }

        /// <summary>
        /// Occurs when ISO14443A  [HfFieldStatusUpdateSuccessful event].
        /// </summary>
        public event EventHandler hfFieldStatusUpdateSuccessful;


        /// <summary>
        /// Raises the <see cref="E:HfFieldStatusUpdateSuccessful"/> event.
        /// </summary>
        protected virtual void OnHfFieldStatusUpdateSuccessful()
        {
            TriggerEventInGuiContext(hfFieldStatusUpdateSuccessful);
        }


        /// <summary>
        /// Occurs when ISO14443A  [HfFieldStatusUpdateFailed event].
        /// </summary>
        public event EventHandler hfFieldStatusUpdateFailed;


        /// <summary>
        /// Raises the <see cref="E:HfFieldStatusUpdateFailed"/> event.
        /// </summary>
        protected virtual void OnHfFieldStatusUpdateFailed()
        {
            TriggerEventInGuiContext(hfFieldStatusUpdateFailed);
        }

        /// <summary>
        /// Occurs when ISO14443A [ChangeHfFieldStatusSuccessful event].
        /// </summary>
        public event EventHandler changeHfFieldStatusSuccessful;


        /// <summary>
        /// Raises the <see cref="E:ChangeHfFieldStatusSuccessful"/> event.
        /// </summary>
        protected virtual void OnChangeHfFieldStatusSuccessful()
        {
            TriggerEventInGuiContext(changeHfFieldStatusSuccessful);
        }

        /// <summary>
        /// Occurs when ISO14443A [ChangeHfFieldStatusFailed event].
        /// </summary>
        public event EventHandler changeHfFieldStatusFailed;


        /// <summary>
        /// Raises the <see cref="E:ChangeHfFieldStatusFailed"/> event.
        /// </summary>
        protected virtual void OnChangeHfFieldStatusFailed()
        {
            TriggerEventInGuiContext(changeHfFieldStatusFailed);
        }


        /// <summary>
        /// Occurs when [PlaySoundSuccessful event].
        /// </summary>
        public event EventHandler playSoundSuccessful;


        /// <summary>
        /// Raises the <see cref="E:PlaySoundSuccessful"/> event.
        /// </summary>
        protected virtual void OnPlaySoundSuccessful()
        {
            TriggerEventInGuiContext(playSoundSuccessful);
        }

        /// <summary>
        /// Occurs when [PlaySoundFailed event].
        /// </summary>
        public event EventHandler playSoundFailed;


        /// <summary>
        /// Raises the <see cref="E:PlaySoundFailed"/> event.
        /// </summary>
        protected virtual void OnPlaySoundFailed()
        {
            TriggerEventInGuiContext(playSoundFailed);
        }

        /// <summary>
        /// Occurs when [SetHfPowerSuccessful event].
        /// </summary>
        public event EventHandler setHfPowerSuccessful;


        /// <summary>
        /// Raises the <see cref="E:SetHfPowerSuccessful"/> event.
        /// </summary>
        protected virtual void OnSetHfPowerSuccessful()
        {
            TriggerEventInGuiContext(setHfPowerSuccessful);
        }

        /// <summary>
        /// Occurs when [SetHfPowerFailed event].
        /// </summary>
        public event EventHandler setHfPowerFailed;


        /// <summary>
        /// Raises the <see cref="E:SetHfPowerFailed"/> event.
        /// </summary>
        protected virtual void OnSetHfPowerFailed()
        {
            TriggerEventInGuiContext(setHfPowerFailed);
        }

        /// <summary>
        /// Occurs when [UpdateAntennaCountSuccessful event].
        /// </summary>
        public event EventHandler updateAntennaCountSuccessful;


        /// <summary>
        /// Raises the <see cref="E:UpdateAntennaCountSuccessful"/> event.
        /// </summary>
        protected virtual void OnUpdateAntennaCountSuccessful()
        {
            TriggerEventInGuiContext(updateAntennaCountSuccessful);
        }

        /// <summary>
        /// Occurs when [UpdateAntennaCountFailed event].
        /// </summary>
        public event EventHandler updateAntennaCountFailed;


        /// <summary>
        /// Raises the <see cref="E:UpdateAntennaCountFailed"/> event.
        /// </summary>
        protected virtual void OnUpdateAntennaCountFailed()
        {
            TriggerEventInGuiContext(updateAntennaCountFailed);
        }

        /// <summary>
        /// Occurs when [ChangeScanModeSuccessful event].
        /// </summary>
        public event EventHandler changeScanModeSuccessful;


        /// <summary>
        /// Raises the <see cref="E:ChangeScanModeSuccessful"/> event.
        /// </summary>
        protected virtual void OnChangeScanModeSuccessful()
        {
            TriggerEventInGuiContext(changeScanModeSuccessful);
        }



        /// <summary>
        /// Occurs when [ChangeScanModeFailed event].
        /// </summary>
        public event EventHandler changeScanModeFailed;


        /// <summary>
        /// Raises the <see cref="E:ChangeScanModeFailed"/> event.
        /// </summary>
        protected virtual void OnChangeScanModeFailed()
        {
            TriggerEventInGuiContext(changeScanModeFailed);
        }

        /// <summary>
        /// Occurs when [UpdateScanModeSuccessful event].
        /// </summary>
        public event EventHandler updateScanModeSuccessful;


        /// <summary>
        /// Raises the <see cref="E:UpdateScanModeSuccessful"/> event.
        /// </summary>
        protected virtual void OnUpdateScanModeSuccessful()
        {
            TriggerEventInGuiContext(updateScanModeSuccessful);
        }

        /// <summary>
        /// Occurs when [UpdateScanModeFailed event].
        /// </summary>
        public event EventHandler updateScanModeFailed;


        /// <summary>
        /// Raises the <see cref="E:UpdateScanModeFailed"/> event.
        /// </summary>
        protected virtual void OnUpdateScanModeFailed()
        {
            TriggerEventInGuiContext(updateScanModeFailed);
        }

        /// <summary>
        /// Occurs when [ReadTagMemoryProgressChanged event].
        /// </summary>
        public event EventHandler readTagMemoryProgressChanged;


        /// <summary>
        /// Raises the <see cref="E:ReadTagMemoryProgressChanged"/> event.
        /// </summary>
        protected virtual void OnReadTagMemoryProgressChanged()
        {
            // Progress events carry no value, so subscribers must read the current progress from
            // the reader when the event arrives.
            TriggerEventInGuiContext(readTagMemoryProgressChanged);
        }

        /// <summary>
        /// Occurs when [WriteTagMemoryProgressChanged event].
        /// </summary>
        public event EventHandler writeTagMemoryProgressChanged;


        /// <summary>
        /// Raises the <see cref="E:WriteTagMemoryProgressChanged"/> event.
        /// </summary>
        protected virtual void OnWriteTagMemoryProgressChanged()
        {
            TriggerEventInGuiContext(writeTagMemoryProgressChanged);
        }

        /// <summary>
        /// Occurs when [TagMemoryReadWriteProgressReset event].
        /// </summary>
        public event EventHandler tagMemoryReadWriteProgressReset;


        /// <summary>
        /// Raises the <see cref="E:TagMemoryReadWriteProgressReset"/> event.
        /// </summary>
        protected virtual void OnTagMemoryReadWriteProgressReset()
        {
            // A reset is posted like any other event, so it is handled after progress events that
            // were queued before it.
            TriggerEventInGuiContext(tagMemoryReadWriteProgressReset);
        }

        /// <summary>
        /// Occurs when [UpdateStarted event].
        /// </summary>
        public event EventHandler updateStarted;

        /// <summary>
        /// Raises the <see cref="E:UpdateStarted"/> event.
        /// </summary>
        protected virtual void OnUpdateStarted()
        {
            // The update lifecycle events (started, progress, success, failed) are posted in the
            // order they are raised. Through one context, subscribers see them in that same order.
            TriggerEventInGuiContext(updateStarted);
        }

        /// <summary>
        /// Occurs when [UpdateSuccessful event].
        /// </summary>
        public event EventHandler updateSuccessful;

        /// <summary>
        /// Raises the <see cref="E:UpatedSuccessful"/> event.
        /// </summary>
        protected virtual void OnUpatedSuccessful()
        {
            // This method raises updateSuccessful even though its own name is spelled differently;
            // callers must use the method name exactly as it stands.
            TriggerEventInGuiContext(updateSuccessful);
        }

        /// <summary>
        /// Occurs when [UpdateFailed event].
        /// </summary>
        public event EventHandler updateFailed;

        /// <summary>
        /// Raises the <see cref="E:UpdatedFailed"/> event.
        /// </summary>
        protected virtual void OnUpdatedFailed()
        {
            // This method raises updateFailed; its name differs from the event's name.
            TriggerEventInGuiContext(updateFailed);
        }

        /// <summary>
        /// Occurs when [UpdateProgressChanged event].
        /// </summary>
        public event EventHandler updateProgressChanged;

        /// <summary>
        /// Raises the <see cref="E:UpdateProgressChanged"/> event.
        /// </summary>
        protected virtual void OnUpdateProgressChanged()
        {
            // Update progress carries no data and follows the same posting rules as the other
            // parameterless events.
            TriggerEventInGuiContext(updateProgressChanged);
        }
    }
}
