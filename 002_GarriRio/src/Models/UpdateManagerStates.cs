/*
 * States of the update manager: idle or refreshing the firmware list.
 */
namespace GarriRio.Models
{
    public enum UpdateManagerStates
    {
        Idle,
        UpdatingFirmwareList,
    }
}
