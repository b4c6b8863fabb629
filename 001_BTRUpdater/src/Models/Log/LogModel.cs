/*
 * Keeps the application log as one shared, observable list of entries for the UI.
 */
using System;
using System.Collections.ObjectModel;
using BTRUpdater.Localization;
using BTRUpdater.MVVM;

namespace BTRUpdater.Models.Log
{
    public class LogModel : ModelBase
    {
        #region Properties

        public static LogModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LogModel();
                }
                return instance;
            }
        }
        private static LogModel instance;

        public ObservableCollection<LogEntryModel> Messages
        {
            get { return messages; }
            // Raises a change notification because the whole list may be replaced; additions are
            // reported by the collection itself.
            private set { messages = value; NotifyPropertyChanged(nameof(Messages)); }
        }
        private ObservableCollection<LogEntryModel> messages = new ObservableCollection<LogEntryModel>();

        #endregion

        #region Methods

        internal void AddMessage(string stringResourcesKey, params string[] parameters)
        {
            // Each entry gets its own LocalizationData, so logged text is translated again when
            // the language changes; the time stamp is local time at the call.
            Messages.Add(new LogEntryModel(DateTime.Now, new LocalizationData(stringResourcesKey), parameters));
        }

        #endregion
    }
}
