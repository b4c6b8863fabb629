using BTRUpdater.MVVM;
using BTRUpdater.Localization;
using BTRUpdaterResources;

namespace BTRUpdater.ViewModels
{
    /// <summary>
    /// Shell view model; its window title comes from the application name constant unless it is
    /// set.
    /// </summary>
    public class ShellViewModel : ViewModelBase
    {
        private string applicationName = Defines.APPLICATION_NAME;

        public string ApplicationName
        {
            get { return applicationName; }
            set
            {
                applicationName = value;
                NotifyPropertyChanged("ApplicationName");
            }
        }
    }
}
