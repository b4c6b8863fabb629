/*
 * Empty base for model classes, giving them property-change notification.
 */
using System.Runtime.CompilerServices;

namespace BTRUpdater.MVVM
{
    public class ModelBase : NotificationBase
    {

    }
}
