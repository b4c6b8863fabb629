/*
 * Empty common base for the models; it adds nothing to NotificationBase.
 */
namespace GarriRio.MVVM
{
    public class ModelBase : NotificationBase
    {
        public ModelBase()
        {

        }
    }
}
