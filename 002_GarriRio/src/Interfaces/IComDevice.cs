/*
 * Contracts for port-based devices: the base exposes busy state and port name, and the derived one
 * adds information retrieval and reboot.
 */
using System;
using System.Threading.Tasks;

namespace GarriRio.Interfaces
{
    public interface IComDevice
    {
        bool IsBusy { get; }
        string PortName { get; }
    }

    public interface IComDeviceBTR : IComDevice
    {
        Task<Tuple<bool, string, string, string, string>> GetDeviceInformationAsync();
        Task<bool> RebootDeviceAsync(int timeout);
    }
}
