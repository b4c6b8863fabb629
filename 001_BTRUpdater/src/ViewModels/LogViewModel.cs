/*
 * Gives the view the log model's shared message collection. The constructor takes the collection
 * once, and the private setter keeps other code from replacing it.
 */
using System.Collections.ObjectModel;
using BTRUpdater.Models.Log;
using BTRUpdater.MVVM;

namespace BTRUpdater.ViewModels
{
    public class LogViewModel : ViewModelBase
    {
        ObservableCollection<LogEntryModel> messages;

        public LogViewModel()
        {
            Messages = LogModel.Instance.Messages;
        }

        public ObservableCollection<LogEntryModel> Messages
        {
            get { return messages; }
            private set
            {
                messages = value;
                NotifyPropertyChanged("Messages");
            }
        }
    }
}
