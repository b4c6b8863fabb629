using System;
using System.Linq;
using System.Threading;
using FTD2XX_NET;
using System.Net.Sockets;
using System.ServiceModel;
using ReaderManagement;

namespace ReaderManagement
{
#region Delegates
    /// <summary>
    /// Events which fire on a change of the number of readers.
    /// </summary>
    public delegate void ReaderListChangedEventHandler(object sender, ReaderListChangedEventArgs e);
    /// <summary>
    /// Events which fire on a change of the TAG lists.
    /// </summary>
    public delegate void TagChangedEventHandler(object sender, TagChangedEventArgs e);
    /// <summary>
    /// Events which fire on a change of the LED state.
    /// </summary>
    public delegate void GetLEDStateSingleEventHandler(object sender, LEDStateSingleEventArgs e);


    /// <summary>
    /// Event indicate that a command is done.
    /// </summary>
    public delegate void ScanCompletedEventHandler(object sender, ScanCompletedEventArgs e);
    /// <summary>
    /// Event indicate the all LED status.
    /// </summary>
    public delegate void GetAllLEDStatesEventHandler(object sender, LEDStatesEventArgs e);
    /// <summary>
    /// Event indicate the progress of reading or writing TAG memory rows.
    /// </summary>
    public delegate void ReadWriteTagMemRowProgressEventHandler(object sender, ReadWriteTagMemProgressEventArgs e);
    /// <summary>
    /// Event indicate that sensor data have been received.
    /// </summary>
    public delegate void SensorDataReceivedEventHandler(object sender, SensorDataReceivedEventArgs e);
    /// <summary>
    /// Event indicate that confif data have been read.
    /// </summary>
    public delegate void CFGRegEventHandler(object sender, ReadRegisterEventArgs e);
    /// <summary>
    /// Event indicate that the TAG memory has changed.
    /// </summary>
    public delegate void TagMemoryChangedEventHandler(object sender, TagMemoryChangedEventArgs e);
    /// <summary>
    /// Event for any byte array data transfer.
    /// </summary>
    public delegate void ByteArrayEventHandler(object sender, ByteArrayEventArgs e);
    /// <summary>
    /// Event for any string data transfer.
    /// </summary>
    public delegate void StringEventHandler(object sender, StringEventArgs e);
    /// <summary>
    /// Event for any integer data transfer.
    /// </summary>
    public delegate void IntegerEventHandler(object sender, IntegerEventArgs e);
    /// <summary>
    /// Event for a TAG state transfer.
    /// </summary>
    public delegate void TagStateEventHandler(object sender, TagStateEventArgs e);

    /// <summary>
    /// Event indicate that a write to memory command is done.
    /// </summary>
    public delegate void WriteMemoryContentEventHandler(object sender, MemoryContentArgs e);
    /// <summary>
    /// Event indicate that a network TAG has changed.
    /// </summary>
    public delegate void NetworkTagChangedEventHandler(object sender, NetworkTagChangedEventArgs e);
    /// <summary>
    /// Event indicate the automatic HID reader list event.
    /// </summary>
    public delegate void HIDReaderEventHandler(object sender, HIDReaderEventArgs e);
    /// <summary>
    /// Events which fire on a change of the number of Selretec readers.
    /// </summary>
    public delegate void SelretecReaderListChangedEventHandler(object sender, SelretecReaderListChangedEventArgs e);
    /// <summary>
    /// Events which fire on a change of the number of LF readers.
    /// </summary>
    public delegate void LFReaderListChangedEventHandler(object sender, LFReaderListChangedEventArgs e);
    /// <summary>
    /// Events which fire on a change of the number of Scemtec readers.
    /// </summary>
    public delegate void ScemtecReaderListChangedEventHandler(object sender, ScemtecReaderListChangedEventArgs e);
    /// <summary>
    /// Event indicate that a register has been read.
    /// </summary>
    public delegate void ReadRegisterEventHandler(object sender, ReadRegisterEventArgs e);
    /// <summary>
    /// Event indicate that a reflected byte has been received.
    /// </summary>
    public delegate void ReflectEventHandler(object sender, ReflectEventArgs e);

#endregion Delegates
#region Constants
#endregion Constants
#region Enumeration

    /// <summary>
    /// Specifies a unique identifier for a scan mode flag.
    /// </summary>
    public enum ScanModeFlags
    {
        /// <summary>
        /// Enable bit [1]: Receiver active or inactive [0].
        /// </summary>
        Enable = 0x01,
        /// <summary>
        /// Unknown bit [1].
        /// </summary>
        Unknown = 0x02,
        /// <summary>
        /// Bit 2: Anti-collision command (Active [1], Inactive [0]).
        /// </summary>
        AC = 0x04,
        /// <summary>
        /// Bit 3: Antenna multiplexing command (Active [1], Inactive [0], Auto [0]).
        /// </summary>
        Ant = 0x08,
        /// <summary>
        /// Bit 4: RSSI is appended to the answer of the TAG.
        /// </summary>
        Rssi = 0x10,
        /// <summary>
        /// Bit 5: UID is appended to the answer of the TAG.
        /// </summary>
        Data = 0x20,
        /// <summary>
        /// Bit 6: Length of the answer (Short answer [1] or Expanded [0]).
        /// </summary>
        Short = 0x40,
        /// <summary>
        /// Bit 7: Short RFID answer (Multi [1], Single [0]).
        /// </summary>
        Multi = 0x80,
        /// <summary>
        /// Bit 8: Identify TAG type automaticaly (Active [1], Inactive [0]).
        /// </summary>
        Type = 0x100,
        /// <summary>
        /// Bit 9: Temperature recording in mobile TAGs (Active [1], Inactive [0]).
        /// </summary>
        Temperature = 0x200,
        /// <summary>
        /// Bit 10: Beep sound during scanning process (Active [1], Inactive [0]).
        /// </summary>
        Beep = 0x400
    }

    /// <summary>
    /// Specifies a unique identifier for a command.
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// Command value 0x00: No command set
        /// </summary>
        None = 0x00,
        /// <summary>
        /// Command value 0x01: Set Scan Mode in Inventory Scan Command.
        /// </summary>
        ChangeScanMode = 0x01,
        /// <summary>
        /// Command value 0x02: Change the scan mode flags.
        /// </summary>
        ChangeScanModeFlags = 0x02,
        /// <summary>
        /// Command value 0x03: Module reset by sending the 'InventoryScanMode' command again.
        /// </summary>
        ResetScanMode = 0x03,
        /// <summary>
        /// Command value 0x04: Get the module type from the transponder and the current revision of the module hardware.
        /// </summary>
        UpdateScanMode = 0x04,
        /// <summary>
        /// Command value 0x05: Get the current state of the four antenna connections from the module. Identification, if 1, 2 or 4 antennas are connected to the module.
        /// </summary>
        UpdateAntennaCount = 0x05,
        /// <summary>
        /// Command value 0x06: Update the TAG informations.
        /// </summary>
        UpdateTagInformations = 0x06,
        /// <summary>
        /// Command value 0x07: Get the TAG memory block.
        /// </summary>
        GetTagMemoryBlock = 0x07,
        /// <summary>
        /// Command value 0x08: Get the TAG memory bunch.
        /// </summary>
        GetTagMemoryBunch = 0x08,
        /// <summary>
        /// Command value 0x09: Write the TAG memory block.
        /// </summary>
        WriteTagMemoryBlock = 0x09,
        /// <summary>
        /// Command value 0x0A: Start the HF Inventory scan process.
        /// </summary>
        InventoryScan = 0x0A,
        /// <summary>
        /// Command value 0x0B: Update the HF field status.
        /// </summary>
        UpdateHfFieldStatus = 0x0B,
        /// <summary>
        /// Command value 0x0C: Change the HF field status.
        /// </summary>
        ChangeHfFieldStatus = 0x0C,
        /// <summary>
        /// Command value 0x0D: Play a specified sound.
        /// </summary>
        PlaySound = 0x0D,
        /// <summary>
        /// Command value 0x0E: Update the reader informations.
        /// </summary>
        UpdateReaderInformations = 0x0E,
        /// <summary>
        /// Command value 0x0F: Set the HF field power.
        /// </summary>
        SetHfPower = 0x0F,
        /// <summary>
        /// Command value 0x10: Activate an antenna.
        /// </summary>
        ActivateAntenna = 0x10,
        /// <summary>
        /// Command value 0x11: Set specific information, mainly used to select between Mifare-II and FeliCa or by older firmware release to select ISO fifteen.
        /// </summary>
        IsoSelection = 0x11,
        /// <summary>
        /// Command value 0x12: Update the ISO mode.
        /// </summary>
        UpdateIsoMode = 0x12,
        /// <summary>
        /// Command value 0x13: Send a byte for reflection.
        /// </summary>
        Reflect = 0x13,
        /// <summary>
        /// Command value 0x14: Read a specific register of the reader.
        /// </summary>
        ReadRegister = 0x14,
        /// <summary>
        /// Command value 0x15: Write a specific register of the reader.
        /// </summary>
        WriteRegister = 0x15,
        /// <summary>
        /// Command value 0x16: Read a specific configuration of the reader.
        /// </summary>
        ReadConfigRegister = 0x16,
        /// <summary>
        /// Command value 0x17: Write a specific configuration of the reader.
        /// </summary>
        WriteConfigRegister = 0x17,
        /// <summary>
        /// Command value 0x18: Send a request to the reader for make a software reset.
        /// </summary>
        ReaderReset = 0x18,
        /// <summary>
        /// Command value 0x19: Switch mode.
        /// </summary>
        SwitchMode = 0x19,
        /// <summary>
        /// Command value 0x1A: Switch mode read.
        /// </summary>
        SwitchModeRead = 0x1A,
        /// <summary>
        /// Command value 0x1B: Switch mode write.
        /// </summary>
        SwitchModeWrite = 0x1B,
        /// <summary>
        /// Command value 0x1C: Switch mode reset.
        /// </summary>
        SwitchModeReset = 0x1C,
        /// <summary>
        /// Command value 0x1D: Power burst 1.
        /// </summary>
        PWBurst1 = 0x1D,
        /// <summary>
        /// Command value 0x1E: Power burst 2.
        /// </summary>
        PWBurst2 = 0x1E,
        /// <summary>
        /// Command value 0x1F: Carrier off.
        /// </summary>
        CarrierOff = 0x1F,
        /// <summary>
        /// Command value 0x20: MSP access.
        /// </summary>
        MSPAccess = 0x20,
        /// <summary>
        /// Command value 0x21: Read a specific LED state.
        /// </summary>
        GetLEDStateSingle = 0x21,
        /// <summary>
        /// Command value 0x22: Read several LED states.
        /// </summary>
        GetLEDStateMulti = 0x22,
        /// <summary>
        /// Command value 0x23: Set the LED state.
        /// </summary>
        SetLEDState = 0x23,
        /// <summary>
        /// Command value 0x24: Read the TAG memory.
        /// </summary>
        ReadTagMemory = 0x24,
        /// <summary>
        /// Command value 0x25: Write the TAG memory.
        /// </summary>
        WriteTagMemory = 0x25,
        /// <summary>
        /// Command value 0x26: Get challenge.
        /// </summary>
        GetChallenge = 0x26,
        /// <summary>
        /// Command value 0x27: TRF standby.
        /// </summary>
        TrfStandby = 0x27,
        /// <summary>
        /// Command value 0x28: TRF wake up.
        /// </summary>
        TrfWakeUp = 0x28,
        /// <summary>
        /// Command value 0x29: EMVco test.
        /// </summary>
        EMVcoTest = 0x29,
        /// <summary>
        /// Command value 0x2A: Change the battery charge state.
        /// </summary>
        ChangeBatteryChargeState = 0x2A,
        /// <summary>
        /// Command value 0x2B: Get the battery charge state.
        /// </summary>
        GetBatteryChargeState = 0x2B,
        /// <summary>
        /// Command value 0x2C: Change the battery charge current.
        /// </summary>
        ChangeBatteryChargeCurrent = 0x2C,
        /// <summary>
        /// Command value 0x2D: Get the battery voltage.
        /// </summary>
        GetBatteryVoltage = 0x2D,
        /// <summary>
        /// Command value 0x2E: Get the battery capacity.
        /// </summary>
        GetBatteryCapacity = 0x2E,
        /// <summary>
        /// Command value 0x2F: Get the battery current.
        /// </summary>
        GetBatteryCurrent = 0x2F,
        /// <summary>
        /// Command value 0x30: Get the battery percent.
        /// </summary>
        GetBatteryPercent = 0x30,
        /// <summary>
        /// Command value 0x31: Get the battery time remaining.
        /// </summary>
        GetBatteryTimeRemaining = 0x31,
        /// <summary>
        /// Command value 0x32: Set the signing key.
        /// </summary>
        SetSigningKey = 0x32,
        /// <summary>
        /// Command value 0x33: Sign a transponder.
        /// </summary>
        SignTransponder = 0x33,
        /// <summary>
        /// Command value 0x34: Verify a transponder.
        /// </summary>
        VerifyTransponder = 0x34,
        /// <summary>
        /// Command value 0x35: Lock a transponder block.
        /// </summary>
        LockTransponderBlock = 0x35,
        /// <summary>
        /// Command value 0x36: Get the transponder lock state.
        /// </summary>
        GetTransponderLockState = 0x36,

        /// <summary>
        /// Command value 0x37: Set or Clear the measurement of %Fill-Level calibration.
        /// </summary>
        FillLevelCalibration = 0x37,

        /// <summary>
        /// Command value 0x38: Get the %Fill-Level calibration information.
        /// </summary>
        GetFillLevel = 0x38,

        /// <summary>
        /// Command value 0x39: Create a NDEF message on Type 4 (ISO14443-4 Mifare DESFire EV1) transponder.
        /// </summary>
        WriteNdef = 0x39,

        /// <summary>
        /// Command value 0x3A: Issue a ISO14443-4 Transceive command (transmit &amp; receive).
        /// </summary>
        Iso14443ATransceive = 0x3A,

        /// <summary>
        /// Command value 0x3B: Issue a ISO14443-4 Select command.
        /// </summary>
        Iso14443ASelect = 0x3B,

        /// <summary>
        /// Command value 0x3C: Enables the feature for write tags to memory. Scanned tags are saved till the limit is reached.
        /// </summary>
        SetWriteTagToMemoryState = 0x3C,

        /// <summary>
        /// Command value 0x3D: Gets the state of write tags to memory feature.
        /// </summary>
        GetWriteTagToMemoryState = 0x3D,

        /// <summary>
        /// Command value 0x3E: Reads a tag saved in the memory of reader.
        /// </summary>
        ReadTagFromMemory = 0x3E,

        /// <summary>
        /// Command value 0x3F: Reads all tags saved in the memory of reader.
        /// </summary>
        ReadAllTagsFromMemory = 0x3F,

        /// <summary>
        /// Command value 0x40: Clears all tags saved in the memory of reader.
        /// </summary>
        ClearReaderMemory = 0x40,

        /// <summary>
        /// Command value 0x41: Gets the size of the reader memory in bytes.
        /// </summary>
        GetReaderMemorySize = 0x41,

        /// <summary>
        /// Command value 0x42: Set the mode of scanned tags saved in the reader memory.
        /// </summary>
        SetWriteTagToMemoryMode = 0x42,

        /// <summary>
        /// Command value 0x43: Gets the mode of scanned tags saved in the reader memory.
        /// </summary>
        GetWriteTagToMemoryMode = 0x43,

        /// <summary>
        /// Command value 0x44: Enables the feature for writing data to a tag and than writing tag UID to reader and deleting first data element.
        /// </summary>
        SetWritePrepare = 0x44,

        /// <summary>
        /// Command value 0x45: Gets the state of writing data to a tag and than writing tag UID to reader and deleting first data element.
        /// </summary>
        GetWritePrepare = 0x45,

        /// <summary>
        /// Command value 0x46: Clears the memory of writing data to a tag and than writing tag UID to reader and deleting first data element.
        /// </summary>
        ClearWritePrepare = 0x46,

        /// <summary>
        /// Command value 0x47: Writes a HEX string to tag and than writing tag UID to reader and deleting first data element.
        /// </summary>
        WritePrepare = 0x47,

        /// <summary>
        /// Command value 0x48: Sets device time.
        /// </summary>
        SetDeviceTime = 0x48,

        /// <summary>
        /// Command value 0x49: Gets device time.
        /// </summary>
        GetDeviceTime = 0x49,

        /// <summary>
        /// Command value 0x4A: Sets option flag.
        /// </summary>
        SetOptionFlag = 0x4A,

        /// <summary>
        /// Command value 0x4B: Gets option flag.
        /// </summary>
        GetOptionFlag = 0x4B,

        /// <summary>
        /// Command value 0x4C: Writes value(s) on display.
        /// </summary>
        WriteDisplay = 0x4C
    }

    /// <summary>
    /// Specifies a unique identifier for a reader list modification.
    /// </summary>
    public enum ReaderListAction
    {
        /// <summary>
        /// Command value 0x00: A new reader was added to the list.
        /// </summary>
        ReaderAdded = 0x00,
        /// <summary>
        /// Command value 0x01: A reader was removed from the list.
        /// </summary>
        ReaderRemoved = 0x01
    }

    /// <summary>
    /// Specifies a unique identifier for a TAG list modification.
    /// </summary>
    public enum TagListAction
    {
        /// <summary>
        /// Command value 0x00: A new TAG was added to the list.
        /// </summary>
        TagAdded = 0x00,
        /// <summary>
        /// Command value 0x01: A TAG was removedfrom the list.
        /// </summary>
        TagRemoved = 0x01,
        /// <summary>
        /// Command value 0x02: A TAG was updated.
        /// </summary>
        TagUpdated = 0x02
    }

    /// <summary>
    /// Specifies a unique identifier for a request type.
    /// </summary>
    public enum SelretecRequestType
    {
        /// <summary>
        /// Command value 0x00:  last command was none.
        /// </summary>
        None = 0x00,
        /// <summary>
        /// Command value 0x01: set a configuration register.
        /// </summary>
        SetConfigRegister = 0x01,
        /// <summary>
        /// Command value 0x02: read a configuration register.
        /// </summary>
        GetConfigRegister = 0x02,
        /// <summary>
        /// Command value 0x03: reset reader.
        /// </summary>
        ResetRFController = 0x03
    }

    /// <summary>
    /// Specifies a unique identifier for a memory state.
    /// </summary>
    public enum MemoryByteStatus
    {
        /// <summary>
        /// Deault memory state: memory byte is enabled and can be programmed.
        /// </summary>
        Default = 0x00,
        /// <summary>
        /// Read error: error occurs on reading a memory byte during programming.
        /// </summary>
        ReadError = 0x01,
        /// <summary>
        /// Read OK: memory byte can be read.
        /// </summary>
        ReadOk = 0x02,
        /// <summary>
        /// Write error: error occurs on writing a memory byte during programming.
        /// </summary>
        WriteError = 0x03,
        /// <summary>
        /// Write OK: memory byte have been successfully programmed.
        /// </summary>
        WriteOk = 0x04
    }

    /// <summary>
    /// Specifies a unique identifier for a request type.
    /// </summary>
    public enum ScemtecRequestType
    {
        /// <summary>
        /// Scemtec command value 0x00:  last command was none.
        /// </summary>
        None = 0x00,
        /// <summary>
        /// Scemtec command value 0x01: create a Scemtec inventory command.
        /// </summary>
        CreateGetInventory = 0x01,
        /// <summary>
        /// Scemtec command value 0x02: set state of antenna(s).
        /// </summary>
        SetAntennaMux = 0x02,
        /// <summary>
        /// Scemtec command value 0x03: restore state of antenna(s).
        /// </summary>
        RestoreAntennaMux = 0x03,
        /// <summary>
        /// Scemtec command value 0x04: get rf power.
        /// </summary>
        GetRfPower = 0x04,
        /// <summary>
        /// Scemtec command value 0x05: set rf power.
        /// </summary>
        SetRfPower = 0x05,
        /// <summary>
        /// Scemtec command value 0x06: restore rf power.
        /// </summary>
        RestoreRfPower = 0x06
    }
#endregion Enumeration
} // namespace
