/*
 * Implements INotifyPropertyChanged. When NotifyPropertyChanged is called from a property setter
 * without an argument, the compiler fills in that property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BTRUpdater.MVVM
{
    public class NotificationBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
