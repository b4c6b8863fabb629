/*
 * Byte-valued enums for the DRV8811EVM device's motor state, step size, direction and synchronous
 * recirculation settings.
 */
using System;
using FTD2XX_NET;
using System.Net.Sockets;

namespace ReaderManagement.Devices.DRV8811EVM
{
    #region Reader Commands

#pragma warning disable 1591    // don't use explicit XML comments for the following

    // Reader commands
    public enum MotorStates : byte { Enabled = 0x00, Disabled = 0x01 }
    /// <summary>
    /// Every step value sets 0x40; Half adds 0x20, Quarter adds 0x10, Eighth adds both.
    /// </summary>
    public enum MotorSteps : byte { Full = 0x40, Half = 0x60, Quarter = 0x50, Eighth = 0x70 }
    /// <summary>
    /// Only Forward sets a bit (0x08); Reverse is zero.
    /// </summary>
    public enum MotorDirections : byte { Forward = 0x08, Reverse = 0x00 }
    public enum MotorSynchRecirculations : byte { Enabled = 0x00, Disabled = 0x80 }

#pragma warning restore 1591

    #endregion Reader Commands

} // namespace
