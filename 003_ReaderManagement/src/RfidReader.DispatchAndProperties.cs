/*
 * Routes the outcome of each finished or failed reader request to its success or failure event,
 * starts firmware updates over the serial port, and exposes the reader's state through properties,
 * most of which guard their backing field with a lock. TriggerEvent is one switch that maps a
 * RequestType and a success flag to the matching On... handler or context-raised event, taking
 * extra arguments either from CurrentRequest or from its own parameters. The firmware path runs
 * from UpdateFirmware to a background thread that takes requestLock, turns scanning off when
 * needed, hands off to retry threads, and finally writes the flash-update command. The hold-tag
 * and demo methods share demoModeLock and the tagList lock, and replay the current tag list as
 * added or removed events.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ReaderManagement
{
    public partial class RfidReader
    {

        #region Trigger And Dispatch

 

        /// <summary>
        /// Maps a finished request to its event: requestType picks the case and success picks
        /// between the successful and failed handler. Several cases read their event arguments from
        /// CurrentRequest, so that request must still be current when this runs. Others read
        /// parameters[0], so callers must pass at least one argument for those types. Some request
        /// types raise their failure event whatever success is, some raise nothing for one of the
        /// two outcomes, and a type with no case raises nothing at all.
        /// </summary>
        public void TriggerEvent(bool success, RequestType requestType, params object[] parameters)
        {

            switch (requestType)
            {
                case RequestType.ChangeHfFieldStatus:
                    if (success) OnChangeHfFieldStatusSuccessful();
                    else OnChangeHfFieldStatusFailed();
                    break;

                case RequestType.UpdateReaderInformations:
                    if (success) OnGetReaderInformationsSuccessful();
                    else OnGetReaderInformationsFailed();
                    break;

                case RequestType.PlaySound:
                    if (success) OnPlaySoundSuccessful();
                    else OnPlaySoundFailed();
                    break;

                case RequestType.SetHfPower:
                    if (success) OnSetHfPowerSuccessful();
                    else OnSetHfPowerFailed();
                    break;
         
                case RequestType.ChangeScanMode:
                    if (success) OnChangeScanModeSuccessful();
                    else OnChangeScanModeFailed();
                    break;

                case RequestType.UpdateScanMode:
                    if (success) OnUpdateScanModeSuccessful();
                    else OnUpdateScanModeFailed();
                    break;

               
                case RequestType.UpdateAntennaCount:
                    if (success) OnUpdateAntennaCountSuccessful();
                    else OnUpdateAntennaCountFailed();
                    break;

                case RequestType.UpdateTagInformations:
                    if (success) OnTagSystemInformationReceived();
                    else OnTagSystemInformationNotReceived();
                    break;

                case RequestType.IsoSelection:
                    if (success) OnSetIsoModesSuccessful();
                    else OnSetIsoModesFailed();
                    break;

                case RequestType.UpdateIsoMode:
                    if (success) OnUpdateIsoModesSuccessful();
                    else OnUpdateIsoModesFailed();
                    break;

                // Only a successful inventory raises an event here; a failed one raises nothing.
                case RequestType.InventoryScan:
                    if (success) OnInventoryScanComplete();
                    break;

                case RequestType.GetTagMemoryBunch:
                    if (success) OnReadTagMemorySuccessful();
                    else OnReadTagMemoryFailed();
                    break;

                case RequestType.WriteConfigRegister:
                    if (success)
                    {
                        TriggerEventInGuiContext(writeConfigRegisterSuccessfulEvent);
                        // The Adv event carries the WriteConfigRegisterEventArgs stored as the
                        // request's first parameter; if that parameter has another type, the
                        // as-cast hands null to the event.
                        TriggerEventInContext(writeConfigRegisterSuccessfulAdvEvent, CurrentRequest.Parameters[0] as WriteConfigRegisterEventArgs);
                    }
                    else
                    {
                        TriggerEventInGuiContext(writeConfigRegisterFailedEvent);
                        TriggerEventInContext(writeConfigRegisterFailedAdvEvent, CurrentRequest.Parameters[0] as WriteConfigRegisterEventArgs);
                    }
                    break;


                case RequestType.ReadConfigRegister:
                    // Only failure is dispatched for this type; on success the case does nothing,
                    // and the failed arguments carry just the request's Identifier.
                    if (!success)
                    {
                        TriggerEventInGuiContext(readConfigRegisterFailedEvent);
                        TriggerEventInContext(readConfigRegisterFailedAdvEvent, new ReadConfigRegisterEventArgs()
                        {
                            Identifier = CurrentRequest.Identifier
                        });
                    }
                    break;
                   


                case RequestType.Reflect:
                    // Only a failed reflect raises an event, with a ReflectEventArgs built from
                    // false.
                    if (!success) OnReflectFailed(new ReflectEventArgs(false));
                    break;

                case RequestType.WriteTagMemory:
                    // Raised whatever success is, with the request's Arguments cast to
                    // MemoryContentArgs, which is null if Arguments has another type.
                    OnWriteSelectedTagMemoryFailed(CurrentRequest.Arguments as MemoryContentArgs);
                    break;


                case RequestType.ReadTagMemory:
                    // Also raised whatever success is; the event carries the UID the request was
                    // made for.
                    OnReadSelectedTagMemoryFailed(new StringEventArgs(RequestAssociatedUid));
                    break;

                case RequestType.SetLEDState:
                    if (!success) //unsuccesful
                    {
                        // The field is decremented before the resend, so each failure uses up one
                        // retry. Starting at 2, the first failure resends with 1, the second
                        // resends with 0, and the third raises the failed event with the stored
                        // antenna and state.
                        if (SetLEDRetries > 0) //there are retries left
                        {
                            SetLEDStateSingle(SetLEDAntenna, SetLEDState, --SetLEDRetries);
                        }
                        else //no retries
                        {
                            OnSetLEDStateFailed(new LEDStateSingleEventArgs(SetLEDAntenna, SetLEDState));
                        }
                    }
                    break;

                case RequestType.ChangeBatteryChargeState:
                    if (success) OnChangeBatteryChargeStateSuccessful();
                    else OnChangeBatteryChargeStateFailed();
                    break;
                case RequestType.GetBatteryChargeState:
                    // Raised whatever success is.
                    TriggerEventInGuiContext(getBatteryChargeStateFailedEvent);
                    break;
                case RequestType.ChangeBatteryChargeCurrent:
                    if (success) OnChangeBatteryCurrentSuccessful();
                    else OnChangeBatteryCurrentFailed();
                    break;
                case RequestType.GetBatteryVoltage:
                    // For these battery reads only failure is dispatched; a success raises nothing
                    // here.
                    if (!success) OnGetBatteryVoltageFailed();
                    break;
                case RequestType.GetBatteryCurrent:
                    if (!success) OnGetBatteryCurrentFailed();
                    break;
                case RequestType.GetBatteryPercent:
                    if (!success) OnGetBatteryPercentFailed();
                    break;
                case RequestType.GetBatteryTimeRemaining:
                    if (!success) OnGetBatteryTimeRemainingFailed();
                    break;
                case RequestType.GetBatteryCapacity:
                    if (!success) OnGetBatteryCapacityFailed();
                    break;

                case RequestType.TrfStandby:
                    if (success) OnTrfStandbySuccessful();
                    else OnTrfStandbyFailed();
                    break;
                case RequestType.TrfWakeUp:
                    if (success) OnTrfWakeUpSuccessful();
                    else OnTrfWakeUpFailed();
                    break;
               
               
                case RequestType.GetChallenge:
                    if (!success) OnGetChallengeFailed();
                    break;

                case RequestType.EMVcoTest:
                    if (success) OnEmvCoTestSuccessful();
                    else OnEmvCoTestFailed(new StringEventArgs("Timeout"));
                    break;

                case RequestType.SetSigningKey:
                    if (!success) OnSetSigningKeyFailed(new StringEventArgs("Timeout"));
                    break;

                case RequestType.SignTransponder:
                    if (!success) OnSignTransponderFailed(new StringEventArgs("Timeout"));
                    break;

                case RequestType.VerifyTransponder:
                    if (!success) OnVerifyTransponderFailed(new StringEventArgs("Timeout"));
                    break;

                case RequestType.LockTransponderBlock:
                    // Raised whatever success is, with the request's UID and "Timeout" as the
                    // state text; the lock-state case below does the same.
                    OnLockTransponderBlockFailed(new TagStateEventArgs(RequestAssociatedUid, "Timeout"));
                    break;

                case RequestType.GetTransponderLockState:
                    OnGetTransponderLockStateFailed(new TagStateEventArgs(RequestAssociatedUid, "Timeout"));
                    break;

                case RequestType.FillLevelCalibration:
                    // Reports failure whatever success is and passes requestedCalibration back to
                    // the handler; GetFillLevel and WriteNdef below also report failure for either
                    // outcome.
                    OnCalibrateSensorFailed(new FillLevelCalibrationEventArgs(requestedCalibration));
                    break;

                case RequestType.GetFillLevel:
                    OnGetFillLevelFailed();
                    break;

                case RequestType.WriteNdef:
                    OnWriteNdefFailed(RequestAssociatedUid);
                    break;

                case RequestType.Iso14443ASelect:
                    if (!success) OnSelectIso14443AFailed();
                    else OnSelectIso14443ASuccessful();
                    break;


                case RequestType.SetWriteTagToMemoryState:
                    // From here on, every memory, write-prepare, device-time, option-flag and
                    // display case raises only its failed event, whatever success is. This case
                    // takes its arguments from parameters[0] rather than CurrentRequest, so the
                    // caller must supply them.
                    TriggerEventInContext(setWriteTagToMemoryStateFailedEvent, parameters[0] as SetWriteTagToMemoryStateEventArgs);
                    break;
                case RequestType.GetWriteTagToMemoryState:
                    TriggerEventInGuiContext(getWriteTagToMemoryStateFailedEvent);
                    break;
                case RequestType.ReadTagFromMemory:
                    TriggerEventInContext(readTagFromMemoryFailedEvent, parameters[0] as ReadTagFromMemoryEventArgs);
                    break;
                case RequestType.ReadAllTagsFromMemory:
                    // ReadAllTagsFromMemory takes its arguments from CurrentRequest.Parameters[0];
                    // the write-to-memory mode and SetWritePrepare cases below go back to
                    // parameters[0].
                    TriggerEventInContext(readAllTagsFromMemoryFailedEvent, CurrentRequest.Parameters[0] as ReadAllTagsFromMemoryEventArgs);
                    break;
                case RequestType.ClearReaderMemory:
                    TriggerEventInGuiContext(clearReaderMemoryFailedEvent);
                    break;
                case RequestType.GetReaderMemorySize:
                    TriggerEventInGuiContext(getReaderMemorySizeFailedEvent);
                    break;
                case RequestType.SetWriteTagToMemoryMode:
                    TriggerEventInContext(setWriteTagToMemoryModeFailedEvent, parameters[0] as SetWriteTagToMemoryModeEventArgs);
                    break;
                case RequestType.GetWriteTagToMemoryMode:
                    TriggerEventInGuiContext(getWriteTagToMemoryModeFailedEvent);
                    break;
                case RequestType.SetWritePrepare:
                    TriggerEventInContext(setWritePrepareFailedEvent, parameters[0] as SetWritePrepareEventArgs);
                    break;
                case RequestType.GetWritePrepare:
                    TriggerEventInContext(getWritePrepareFailedEvent, CurrentRequest.Parameters[0] as GetWritePrepareEventArgs);
                    break;
                case RequestType.ClearWritePrepare:
                    TriggerEventInContext(clearWritePrepareFailedEvent, CurrentRequest.Parameters[0] as ClearWritePrepareEventArgs);
                    break;
                case RequestType.WritePrepare:
                    TriggerEventInGuiContext(writePrepareFailedEvent);
                    break;

                case RequestType.GetDeviceTime:
                    TriggerEventInContext(getDeviceTimeFailedEvent, CurrentRequest.Parameters[0] as GetDeviceTimeEventArgs);
                    break;
                case RequestType.SetDeviceTime:
                    TriggerEventInContext(setDeviceTimeFailedEvent, CurrentRequest.Parameters[0] as SetDeviceTimeEventArgs);
                    break;
                case RequestType.SetOptionFlag:
                    TriggerEventInContext(setOptionFlagFailedEvent, CurrentRequest.Parameters[0] as SetOptionFlagEventArgs);
                    break;
                case RequestType.GetOptionFlag:
                    TriggerEventInContext(getOptionFlagFailedEvent, CurrentRequest.Parameters[0] as GetOptionFlagEventArgs);
                    break;
                case RequestType.WriteDisplay:
                    // WriteDisplay is the one case here that reads CurrentRequest.Arguments
                    // instead of Parameters.
                    TriggerEventInContext(writeDisplayFailedEvent, CurrentRequest.Arguments as WriteDisplayEventArgs);
                    break;
            }
        }



        #endregion


        #region Variables And Getters Setters

        /// <summary>
        /// The update thread methods set this to true before they raise OnUpdateStarted and write
        /// the flash-update command, and their opening guard reads it to refuse a second update.
        /// Both accessors take updateInProgressLock, and only RfidReader code can set it.
        /// </summary>
        public bool UpdateInProgress
        {

            get
            {
                lock (updateInProgressLock)
                {
                    return updateInProgress;
                }

            }
            private set
            {
                lock (updateInProgressLock)
                {
                    updateInProgress = value;
                }
            }
        }

       
        /// <summary>
        /// Updates the reader firmware with the given binary.
        /// </summary>
        /// <param name="firmware">Firmware binary</param>
        /// <returns>True if the update procedure has been started</returns>
        public bool UpdateFirmware(byte[] firmware)
        {
            // A null or empty binary is refused with false. Otherwise the work moves to a
            // background thread, and true only means that thread was started: it can still return
            // early if an update, or the scan shutdown for one, is already under way.
            if (firmware == null || firmware.Length == 0) return false;
            new Thread(UpdateFirmwareThreadMethod) { IsBackground = true }.Start(firmware);
            return true;       
        }

        /// <summary>
        /// Starts another attempt on a new background thread. The caller still holds requestLock,
        /// so the new thread blocks on that lock until the caller returns; Thread.Sleep(0) only
        /// gives up the rest of the current time slice.
        /// </summary>
        private void UpdateFirmwareRetry(byte[] firmware)
        {
            new Thread(UpdateFirmwareRetryThreadMethod) { IsBackground = true }.Start(firmware);
            Thread.Sleep(0);
        }

        /// <summary>
        /// Runs under requestLock so it cannot interleave with other requests. It returns at once
        /// if an update or an update's scan shutdown is already running. Outside tag emulator mode
        /// it first makes sure scanning is off. It then sets UpdateInProgress, computes the packet
        /// count, raises OnUpdateStarted and sends the flash-update command.
        /// </summary>
        public void UpdateFirmwareThreadMethod(object obj)
        {
            lock (requestLock)
            {
                if (UpdateInProgress || changeScanModeForUpdate)
                {
                    return;
                }

                // ScanModeStatus is -1 (unknown) or 1 (enabled) here, and both count as scanning
                // possibly on. DisableScan is sent and the rest is left to the retry thread, which
                // checks the status again. Meanwhile changeScanModeForUpdate makes new update
                // requests return early.
                if (!IsTagEmulatorMode && ScanModeStatus != 0) //Scan Enabled or Unknown
                {
                    changeScanModeForUpdate = true;
                    changeScanModeForUpdateRetries = 0;
                    DisableScan();
                    firmware = obj as Byte[];
                    UpdateFirmwareRetry(firmware);
                    return;
                }

                UpdateInProgress = true;
                firmware = obj as byte[];

                // The binary goes out four bytes per packet, rounded up: 10 bytes give 10 / 4.0 =
                // 2.5, so 3 packets. Dividing by 4.0 keeps the fraction that integer division
                // would drop before Ceiling.
                TotalUpdatePackets = (int)Math.Ceiling(firmware.Length / 4.0);

                OnUpdateStarted();

                updateStep = 1;

                try
                {
                    // The command carries the binary's length in decimal, e.g.
                    // "AT+flash-update!10\r" for 10 bytes. OnUpdateStarted has already been
                    // raised, so a failing write yields a started event followed by a failed one.
                    MySerialPort.Write("AT+flash-update!" + firmware.Length + "\r");
                }
                catch (Exception ex)
                {
                    // On a write failure UpdateInProgress is cleared, so a later UpdateFirmware
                    // call can try again.
                    UpdateInProgress = false;
                    OnUpdatedFailed();
                    return;
                }
            }
        }

        /// <summary>
        /// Retry path after a DisableScan. Each call counts one attempt, and on the third the wait
        /// is given up by clearing changeScanModeForUpdate, with no event raised. So the scan
        /// status is rechecked only on the first and second retries, and a scan still active on
        /// either triggers another DisableScan and retry. Unlike the first attempt, this one does
        /// not check IsTagEmulatorMode.
        /// </summary>
        public void UpdateFirmwareRetryThreadMethod(object obj)
        {
            lock (requestLock)
            {
                changeScanModeForUpdateRetries++;

                if (changeScanModeForUpdateRetries >= 3)
                {
                    changeScanModeForUpdate = false;
                    return;
                }

                if (UpdateInProgress)
                {
                    return;
                }

                if (ScanModeStatus != 0) //Scan Enabled or Unknown
                {
                    DisableScan();
                    firmware = obj as Byte[];
                    UpdateFirmwareRetry(firmware);
                    return;
                }

                // Scanning is off, so the wait flag is cleared before starting; from here the
                // steps match the first attempt.
                changeScanModeForUpdate = false;

                UpdateInProgress = true;
                firmware = obj as byte[];

                TotalUpdatePackets = (int)Math.Ceiling(firmware.Length / 4.0);

                OnUpdateStarted();

                updateStep = 1;

                try
                {
                    MySerialPort.Write("AT+flash-update!" + firmware.Length + "\r");
                }
                catch (Exception ex)
                {
                    OnUpdatedFailed();
                    return;
                }
            }
        }


        /// <summary>
        /// Looks input up in encodedBits; a value at or beyond the table's length yields 0xFF
        /// instead of indexing out of range.
        /// </summary>
        private byte encode_4b5b(byte input)
        {
            if (input >= encodedBits.Length)
                return 0xFF;

            return encodedBits[input];
        }

        /// <summary>
        /// Same lookup against decodedBits, with 0xFF for inputs past its end.
        /// </summary>
        private byte decode_4b5b(byte input)
        {
            if (input >= decodedBits.Length)
                return 0xFF;

            return decodedBits[input];
        }

        /// <summary>
        /// Folds ScanModeF into -1, 1 or 0. Unknown is tested first, so a value with both Unknown
        /// and Enable set reads as -1.
        /// </summary>
        public short ScanModeStatus
        {
            get
            {
                if ((ScanModeF & ScanModeFlags.Unknown) == ScanModeFlags.Unknown)
                    return -1;
                else if ((ScanModeF & ScanModeFlags.Enable) == ScanModeFlags.Enable)
                    return 1;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Reads and swaps the list reference under a lock on the list object. The getter returns
        /// the live list, not a copy, so code that iterates it should hold the tagList lock, as the
        /// hold-tag methods below do.
        /// </summary>
        private List<RfidTag> TagList
        {
            get
            {
                List<RfidTag> ret;
                lock (tagList)
                {
                    ret = tagList;
                }
                return ret;
            }
            set
            {
                lock (tagList) { tagList = value; }
            }
        }

        /// <summary>
        /// Counts under the same lock that the hold-tag methods hold around their Clear calls.
        /// </summary>
        public int TagCount
        {
            get
            {
                int count;
                lock (tagList)
                {
                    count = tagList.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// Like the string and flag properties that follow, copies the field under its own lock
        /// object and returns the copy; the setter is private, so only RfidReader code changes it.
        /// </summary>
        public string ReaderType
        {
            get
            {
                string val;
                lock (readerTypeLock)
                {
                    val = readerType;
                }
                return val;
            }
            private set
            {
                lock (readerTypeLock)
                {
                    readerType = value;
                }
            }
        }

        public string FirmwareVersion
        {
            get
            {
                string val;
                lock (firmwareVersionLock)
                {
                    val = firmwareVersion;
                }
                return val;
            }
            private set
            {
                lock (firmwareVersionLock)
                {
                    firmwareVersion = value;
                }
            }
        }

        public string FirmwareBuild
        {
            get
            {
                string val;
                lock (firmwareBuildLock)
                {
                    val = firmwareBuild;
                }
                return val;
            }
            private set
            {
                lock (firmwareBuildLock)
                {
                    firmwareBuild = value;
                }
            }
        }

        public string FirmwareDate
        {
            get
            {
                string val;
                lock (firmwareDateLock)
                {
                    val = firmwareDate;
                }
                return val;
            }
            private set
            {
                lock (firmwareDateLock)
                {
                    firmwareDate = value;
                }
            }
        }

        /// <summary>
        /// Unlike its neighbours, SerialNumber has a public setter, so callers outside the class
        /// can overwrite it.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                string val;
                lock (serialNumberLock)
                {
                    val = serialNumber;
                }
                return val;
            }
            set
            {
                lock (serialNumberLock)
                {
                    serialNumber = value;
                }
            }
        }

        public int AntennaeCount
        {
            get
            {
                int count;
                lock (antennaeCountLock)
                {
                    count = antennaeCount;
                }
                return count;
            }
            private set
            {
                lock (antennaeCountLock)
                {
                    antennaeCount = value;
                }
            }
        }

        public bool IsoselectEnabled
        {
            get
            {
                bool val;
                lock (isoselectEnabledLock)
                {
                    val = isoselectEnabled;
                }
                return val;
            }
            private set
            {
                lock (isoselectEnabledLock)
                {
                    isoselectEnabled = value;
                }
            }
        }

        /// <summary>
        /// The getter hands out a clone, so callers cannot change the stored modes through the
        /// returned array; null stays null. The setter stores the given array itself.
        /// </summary>
        public bool[] IsoModes
        {
            get
            {
                bool[] val;
                lock (isoModesLock)
                {
                    val = isoModes == null ? null : (bool[])isoModes.Clone();
                }
                return val;
            }
            private set
            {
                lock (isoModesLock)
                {
                    isoModes = value;
                }
            }
        }

        /// <summary>
        /// Unlike IsoModes, this returns the stored array itself, not a copy.
        /// </summary>
        private bool[] NewIsoModes
        {
            get
            {
                bool[] val;
                lock (newIsoModesLock)
                {
                    val = newIsoModes;
                }
                return val;
            }
            set
            {
                lock (newIsoModesLock)
                {
                    newIsoModes = value;
                }
            }
        }


        /// <summary>
        /// Checks whether the reader's firmware version is the same (for all digits defined by testVersion) 
        /// or greater than the version passed as parameter.
        /// </summary>
        /// <param name="testVersion">Version to test - only allowed characters: {0..9} optionally followed by '.' {0..9}</param>
        public bool FirmwareVersionGreaterOrEqualThan(string testVersion)
        {
            // Holding firmwareVersionLock for the whole comparison keeps FirmwareVersion from
            // changing midway. The getter takes the same lock again, which Monitor allows on the
            // same thread.
            lock (firmwareVersionLock)
            {
                if (FirmwareVersion == null || testVersion == null) return false;

                // Only testVersion is checked: one or two dot-separated digit groups. The reader's
                // version is split without a check, so each of its parts must be convertible by
                // Convert.ToInt32.
                Regex regex = new Regex("^[0-9]+(\\.[0-9]+)?$");
                Match match = regex.Match(testVersion);

                if (!match.Success) return false;

                string[] readerVersion = FirmwareVersion.Split('.');
                string[] test = testVersion.Split('.');

                short readerZeroCount = 0;
                short testZeroCount = 0;

                //delete 0 at the end
                regex = new Regex("^0*$");
                // Trailing all-zero parts are left out of the count, so "2.0" compares like "2".
                // The loop stops at index 1, so the first part always stays; the pattern also
                // matches an empty part, as in "2.".
                for (int i = readerVersion.Length - 1; i > 0; i--)
                {
                    match = regex.Match(readerVersion[i]);

                    if (!match.Success) break;

                    readerZeroCount++;
                }

                for (int i = test.Length - 1; i > 0; i--)
                {
                    match = regex.Match(test[i]);

                    if (!match.Success) break;

                    testZeroCount++;
                }

                int[] intReaderVersion = new int[readerVersion.Length - readerZeroCount];
                int[] intTest = new int[test.Length - testZeroCount];

                for (int i = 0; i < intReaderVersion.Length; i++)
                {
                    intReaderVersion[i] = Convert.ToInt32(readerVersion[i]);
                }

                for (int i = 0; i < intTest.Length; i++)
                {
                    intTest[i] = Convert.ToInt32(test[i]);
                }

                // Parts are compared left to right and the first difference decides. Example:
                // reader "2.10.0" against "2.9" drops the reader's trailing "0", giving [2,10] and
                // [2,9]. 2 equals 2, then 10 > 9 returns true; against "2.11", 10 < 11 returns
                // false.
                for (int i = 0; i < intTest.Length; i++)
                {
                    // The reader version has run out while the test still has a non-zero part,
                    // e.g. reader "2" against "2.1", so the reader counts as older.
                    if (i == intReaderVersion.Length) return false;

                    if (intReaderVersion[i] < intTest[i]) return false;

                    if (intReaderVersion[i] > intTest[i]) return true;
                }

                // Every part the test names is equal, e.g. reader "2.1.5" against "2.1"; further
                // reader digits are not compared.
                return true;
            }
        }

        /// <summary>
        /// Builds a new snapshot on each read. Each property is read under its own lock, one after
        /// another, so the values are not taken as one atomic set.
        /// </summary>
        public RfidReaderInfos Infos { get { return new RfidReaderInfos(PortName, ReaderType, TagCount, AntennaeCount, ScanModeStatus, HfFieldStatus, AllowSoundPlay, AllowHfPowerSet, SerialNumber, FirmwareVersion, FirmwareBuild, FirmwareDate, UpdateInProgress); } }

        /// <summary>
        /// Both accessors lock on the current port object, so mySerialPort must be non-null before
        /// either runs, because lock on a null reference throws.
        /// </summary>
        private SerialPort MySerialPort
        {
            get
            {
                SerialPort port;
                lock (mySerialPort)
                {
                    port = mySerialPort;
                }
                return port;
            }
            set
            {
                lock (mySerialPort) { mySerialPort = value; }
            }
        }

        /// <summary>
        /// Locks on the current portName string, so that field must also be non-null before either
        /// accessor runs.
        /// </summary>
        public string PortName
        {
            get
            {
                string val;
                lock (portName)
                {
                    val = portName;
                }
                return val;
            }
            private set
            {
                lock (portName)
                {
                    portName = value;
                }
            }
        }

        /// <summary>
        /// Holds the request type a confirmation is being awaited for, read and written under
        /// waitForConfirmationLock.
        /// </summary>
        private RequestType WaitForConfirmation
        {
            get
            {
                RequestType val;
                lock (waitForConfirmationLock)
                {
                    val = waitForConfirmation;
                }
                return val;
            }
            set
            {
                lock (waitForConfirmationLock)
                {
                    waitForConfirmation = value;
                }
            }
        }

        public bool AllowSoundPlay
        {
            get
            {
                bool val;
                lock (allowSoundPlayLock)
                {
                    val = allowSoundPlay;
                }
                return val;
            }
            private set
            {
                lock (allowSoundPlayLock)
                {
                    allowSoundPlay = value;
                }
            }
        }

        public bool AllowHfPowerSet
        {
            get
            {
                bool val;
                lock (allowHfPowerSetLock)
                {
                    val = allowHfPowerSet;
                }
                return val;
            }
            private set
            {
                lock (allowHfPowerSetLock)
                {
                    allowHfPowerSet = value;
                }
            }
        }

        /// <summary>
        /// Unlike its neighbours, this property takes no lock.
        /// </summary>
        public bool DisplayBatteryState
        {
            get { return displayBatteryState; }
            set
            {
                displayBatteryState = value;
            }
        }

        public short HfFieldStatus
        {
            get
            {
                short val;
                lock (hfFieldStatusLock)
                {
                    val = hfFieldStatus;
                }
                return val;
            }
            private set
            {
                lock (hfFieldStatusLock)
                {
                    hfFieldStatus = value;
                }
            }
        }

        public TagSystemInformation TagInformation
        {
            get
            {
                TagSystemInformation val;
                lock (tagInformationLock)
                {
                    val = tagInformation;
                }
                return val;
            }
            private set
            {
                lock (tagInformationLock)
                {
                    tagInformation = value;
                }
            }
        }


        /// <summary>
        /// Replaces the tag information with a new record that holds only the block count and size,
        /// and resizes the memory buffers to match. Both values must be positive to allocate: 28
        /// blocks of 4 bytes give a 28×4 TagMemory and 28 progress slots. A zero or negative value
        /// sets both buffers to null. The whole change runs under tagInformationLock, which the
        /// TagInformation setter takes again on the same thread.
        /// </summary>
        public void SetTagInformations(short blockCount, short blockSize)
        {
            lock (tagInformationLock)
            {
                TagInformation = new TagSystemInformation()
                {
                    Uid = "",
                    BlockCount = blockCount,
                    BlockSize = blockSize,
                    ManufacturerData = "",
                    DataStorageFormatIdentifier = "",
                    ApplicationFieldIdentifier = ""
                };

                if (TagInformation.BlockCount > 0 && TagInformation.BlockSize > 0)
                {
                    TagMemory = new byte[tagInformation.BlockCount, tagInformation.BlockSize];

                    TagMemoryReadWriteProgress = new short[tagInformation.BlockCount];

                    for (int i = 0; i < TagMemoryReadWriteProgress.Length; i++)
                    {
                        // Every slot starts at -1 instead of the array default of 0.
                        TagMemoryReadWriteProgress[i] = -1;
                    }
                }
                else
                {
                    TagMemory = null;
                    TagMemoryReadWriteProgress = null;
                }
            }

        }

        public bool DemoMode
        {
            get
            {
                bool val;
                lock (demoModeLock)
                {
                    val = demoMode;
                }

                return val;
            }
            set
            {
                lock (demoModeLock)
                {
                    demoMode = value;
                }
            }
        }

        /// <summary>
        /// Shares demoModeLock with DemoMode, so the hold-tag methods can change both while holding
        /// that one lock.
        /// </summary>
        public bool ShowTags
        {
            get
            {
                bool val;
                lock (demoModeLock)
                {
                    val = showTags;
                }

                return val;
            }
            set
            {
                lock (demoModeLock)
                {
                    showTags = value;
                }
            }
        }


        #endregion


        #region Hold Tag Mode

        /// <summary>
        /// Turns hold-tag mode on once; a call while it is already on does nothing. Tags are hidden
        /// and a TagRemoved event goes out for every tag in the list, while the list itself is
        /// kept.
        /// </summary>
        public void StartHoldTagMode()
        {
            lock (demoModeLock)
            {
                if (DemoMode) return;
                
                DemoMode = true;
                ShowTags = false;

                HoldTagModeSendRequests(false);
            }
        }

        /// <summary>
        /// Sends TagRemoved for every tag and then empties the list, both under the tagList lock,
        /// so no tag can be added between the events and the Clear. Locks are taken demoModeLock
        /// first, then tagList.
        /// </summary>
        public void StopHoldTagMode()
        {
            lock (demoModeLock)
            {
                if (!DemoMode) return;

                DemoMode = false;
                ShowTags = false;

                lock (tagList)
                {
                    HoldTagModeSendRequests(false);
                    tagList.Clear();
                }
            }
        }

        /// <summary>
        /// Replays the whole tag list as demo events: added true sends TagAdded and false sends
        /// TagRemoved. Each event carries tag.Clone() rather than the list's own object. The
        /// tagList lock is held for the whole loop, so the list cannot change while it is walked.
        /// </summary>
        private void HoldTagModeSendRequests(bool added)
        {
            lock (tagList)
            {
                if (added)
                {
                    foreach (RfidTag tag in tagList)
                    {
                        OnTagChangedDemo(new TagChangedEventArgs(TagListAction.TagAdded, tag.Clone() as RfidTag));
                    }
                }
                else
                {
                    foreach (RfidTag tag in tagList)
                    {
                        OnTagChangedDemo(new TagChangedEventArgs(TagListAction.TagRemoved, tag.Clone() as RfidTag));
                    }
                }
            }
        }

        /// <summary>
        /// Acts only in hold-tag mode: shows tags and announces every listed tag as added. It
        /// writes the showTags field directly under demoModeLock.
        /// </summary>
        public void StartDemo() {
            lock (demoModeLock)
            {
                if (!demoMode)
                {
                    return;
                }
                showTags = true;
                HoldTagModeSendRequests(true);
            }
        }

        /// <summary>
        /// Mirror of StartDemo: hides tags and announces every listed tag as removed, but keeps the
        /// list.
        /// </summary>
        public void StopDemo() {
            lock (demoModeLock)
            {
                if (!demoMode)
                {
                    return;
                }
                showTags = false;
                HoldTagModeSendRequests(false);
            }
        }

        /// <summary>
        /// Removes all tags without checking DemoMode; TagRemoved events go out first, then the
        /// list is cleared under the same lock.
        /// </summary>
        public void HoldTagModeRemoveAllTags()
        {
            lock (tagList)
            {
                HoldTagModeSendRequests(false);
                tagList.Clear();
            }
        }

        #endregion


        /// <summary>
        /// Custom accessors marked Synchronized, which locks on the instance for each add and
        /// remove. This keeps concurrent subscriptions from losing a handler in the
        /// read-modify-write of tagChangedEvent.
        /// </summary>
        public event TagChangedEventHandler tagChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                tagChangedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                tagChangedEvent -= value;
            }
        }
    }
}
