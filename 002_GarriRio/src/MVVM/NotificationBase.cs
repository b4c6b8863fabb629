/*
 * Base for observable models: NotifyPropertyChanged raises PropertyChanged, and CallerMemberName
 * fills in the calling property's name when no name is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarriRio.MVVM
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
