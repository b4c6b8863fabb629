using System;
using System.Threading;
using ReaderManagement.LowLevelService;

namespace ReaderManagement
{
    /// <summary>
    /// Receives service callbacks on a service thread and reposts each one to the interface
    /// context, so handlers can update controls directly.
    /// </summary>
    class WcfCallbacks : ILowLevelServiceCallback
    {
        public delegate void NotificationEvent(NotificationEventArgs args);

        // Allows the processing within GUI context.
        private SynchronizationContext guiSynchContext;

        public WcfCallbacks(SynchronizationContext guiSynchContext)
        {
            this.guiSynchContext = guiSynchContext;
        }

        public event NotificationEvent createNotice;
        public event NotificationEvent destroyNotice;
        public event NotificationEvent changeNotice;
        public event NotificationEvent floatingNotice;
        /// <summary>
        /// Any of these events may have no subscribers. In that case the notification is dropped.
        /// </summary>
        public event NotificationEvent asyncGetReply;

        /// <summary>
        /// Class to pass the parameters of the notification events.
        /// </summary>
        public class NotificationEventArgs : EventArgs
        {
            public string sControlUnit;
            public string[] changes;
            public string[] oldValues;
            public string[] newValues;
            public int nElement;
            public int nCount;
            public object link;
            public int floatingTime;
        }

        protected virtual void TriggerEventInGuiContext(NotificationEvent notificationEvent, NotificationEventArgs args)
        {
            if (notificationEvent != null)
            {
                // Posting does not block the service callback thread. The arguments travel as the
                // state object.
                guiSynchContext.Post(innerArgs => notificationEvent((NotificationEventArgs)innerArgs), args);
            }
        }

        /// <summary>
        ///   Called when a control unit has been created.
        /// </summary>
        /// <param name="sControlUnit">Specifies the name of the control unit.</param>
        public void OnCreateNotice(string sControlUnit)
        {
            NotificationEventArgs args = new NotificationEventArgs();
            args.sControlUnit = sControlUnit;

            TriggerEventInGuiContext(createNotice, args);
        }

        /// <summary>
        ///   Called when a control unit has been destroyed.
        /// </summary>
        /// <param name="sControlUnit">Specifies the name of the control unit.</param>
        public void OnDestroyNotice(string sControlUnit)
        {
            NotificationEventArgs args = new NotificationEventArgs();
            args.sControlUnit = sControlUnit;

            TriggerEventInGuiContext(destroyNotice, args);
        }

        /// <summary>
        ///   Called when an attribute of a control unit or subordinate object has been changed.
        /// </summary>
        /// <param name="sControlUnit">Specifies the control unit.</param>
        /// <param name="sChanges">Specifies an array with the names of the subordinate objects and their attributes that have been changed.</param>
        /// <param name="sOldValues">Specifies an array with the previous values.</param>
        /// <param name="sNewValues">Specifies an array with the current values.</param>
        public void OnChangeNotice(string sControlUnit, string[] sChanges, string[] sOldValues, string[] sNewValues)
        {
            NotificationEventArgs args = new NotificationEventArgs();
            args.sControlUnit = sControlUnit;
            args.changes = sChanges;
            args.oldValues = sOldValues;
            args.newValues = sNewValues;

            TriggerEventInGuiContext(changeNotice, args);
        }

        /// <summary>
        ///   Called on a floating notice of a control unit.
        /// </summary>
        /// <param name="sControlUnit">Specifies the control unit.</param>
        /// <param name="nFloatingTime">Specifies the time of floating.</param>
        public void OnFloatingNotice(string sControlUnit, int nFloatingTime)
        {
            NotificationEventArgs args = new NotificationEventArgs();
            args.sControlUnit = sControlUnit;
            args.floatingTime = nFloatingTime;

            TriggerEventInGuiContext(floatingNotice, args);
        }

        /// <summary>
        ///   Called when values of a control unit have been delivered asynchronously.
        /// </summary>
        /// <param name="sControlUnit">Specifies the control unit.</param>
        /// <param name="sObjects">Specifies an array with the object names for which values are coming.</param>
        /// <param name="sValues">Specifies an array of values for the requested attributes.</param>
        /// <param name="nElement">Specifies the number of the current data frame.</param>
        /// <param name="nCount">Specifies the number of all data frames.</param>
        /// <param name="oLink">Specifies the parameter that you attached to the request.</param>
        public void OnAsyncGetReply(string sControlUnit, string[] sObjects, string[] sValues, int nElement, int nCount, object oLink)
        {
            NotificationEventArgs args = new NotificationEventArgs();
            args.sControlUnit = sControlUnit;
            // For async replies, the object names go in changes and their values in newValues.
            // oldValues stays null.
            args.changes = sObjects;
            args.newValues = sValues;
            args.nElement = nElement;
            args.nCount = nCount;
            args.link = oLink;

            TriggerEventInGuiContext(asyncGetReply, args);
        }
    }
}
