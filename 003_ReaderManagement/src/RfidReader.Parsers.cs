/*
 * Turns the text lines the reader sends back into reader state and events, with one parser per
 * kind of pending request, and also holds the firmware-update byte handshake, the tag-list
 * bookkeeping and a few public request builders. A reply usually comes as zero or more data lines
 * (such as "+DATA", "+RF=", "+TRANSCEIVE=", "+CHALLENGE=", "S/N" or "FW") followed by a closing
 * "OK" or "ERROR". The data line is stored in a field or applied at once, and the closing line
 * raises the success or failure event and sets waitForConfirmation to RequestType.None, ending the
 * wait on that request. Tag memory is shared through TagMemory and TagMemoryReadWriteProgress
 * under tagMemoryLock, and the tag list is guarded by locking tagList and then demoModeLock. Tags
 * are always handed out as clones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text.RegularExpressions;
using System.Threading;
using FTD2XX_NET;

namespace ReaderManagement
{
    public partial class RfidReader
    {
        #region Private Methods

        #region MemoryAnswer Parsing

        #region Get Tag Memory Bunch
        /// <summary>
        /// Reads the TagMemory which means that the TagMemory field is
        /// filled with the actual memory content of the transponder
        /// </summary>
        private void ParseGetTagMemoryBunchAnswer(string answer)
        {
            // Matches a header such as "+DATA 112:". Substring(6, Length - 7) skips the six
            // characters "+DATA " and drops the trailing colon, so "+DATA 112:" (10 characters)
            // yields Substring(6, 3) = "112".
            var regex = new Regex(@"\+DATA \d+:");
            var match = regex.Match(answer);
            if (match.Success)
            {
                lock (tagMemoryLock)
                {
                    var length = Convert.ToInt32(match.Value.Substring(6, match.Value.Length - 7));
                    // Without an allocated memory array the data is dropped and no event is
                    // raised. The wait still ends when the closing "OK" line arrives.
                    if (TagMemory == null)
                    {
                        return;
                    }
                    // The announced length must fill the whole two-dimensional array exactly. For
                    // example, 28 blocks of 4 bytes need a length of 112. Any other length returns
                    // here without touching memory or progress.
                    if (length != TagMemory.GetLength(0)*TagMemory.GetLength(1))
                    {
                        return; // should never happen
                    }

                    // The payload starts right after the first occurrence of the header. Each
                    // following character stands for one byte, so the line must carry at least
                    // length characters after the colon for the Substring below to succeed.
                    int index = answer.IndexOf(match.Value) + match.Value.Length;
                    var res = answer.Substring(index, length);

                    // Fills the array row by row: character i * columns + j goes to block i, byte
                    // j. With 4 columns, character 9 lands in block 2, byte 1.
                    for (var i = 0; i < TagMemory.GetLength(0); i++)
                    {
                        for (var j = 0; j < TagMemory.GetLength(1); j++)
                        {
                            try
                            {
                                // Convert.ToByte(char) takes the character's code. Codes above 255
                                // throw OverflowException, and the catch stores 0 for that byte
                                // instead.
                                TagMemory[i, j] = Convert.ToByte(res[(i*TagMemory.GetLength(1)) + j]);
                            }
                            catch (Exception)
                            {
                                TagMemory[i, j] = 0;
                            }
                        }
                    }
                    // Every block is marked 2, the same value the single-block parser writes for a
                    // block it has read successfully. The error branches write 0 instead.
                    for (var i = 0; i < TagMemoryReadWriteProgress.Length; i++)
                    {
                        TagMemoryReadWriteProgress[i] = 2;
                    }
                    OnReadTagMemorySuccessful();
                }
            }
            else
            {
                // The data line already raised the success event, so the closing "OK" only ends
                // the wait.
                if (answer.Equals("OK"))
                {
                    WaitForConfirmation = RequestType.None;
                    return;
                }
                // On "ERROR" the whole memory and all progress entries are zeroed before the
                // failure event. The wait is cleared inside the same lock, after the event.
                if (answer.StartsWith("ERROR"))
                {
                    lock (tagMemoryLock)
                    {
                        for (var i = 0; i < TagMemory.GetLength(0); i++)
                        {
                            for (var j = 0; j < TagMemory.GetLength(1); j++)
                            {
                                TagMemory[i, j] = 0;
                            }
                        }
                        for (var i = 0; i < TagMemoryReadWriteProgress.Length; i++)
                        {
                            TagMemoryReadWriteProgress[i] = 0;
                        }
                        OnReadTagMemoryFailed();
                        WaitForConfirmation = RequestType.None;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the TagMemoryBlock which means that the TagMemory field is
        /// filled with the memory content of the given block
        /// </summary>
        private void ParseGetTagMemoryBlockAnswer(string answer)
        {
            // Reads a single block. The text after the first colon is that block's bytes, one
            // character each.
            if (answer.Contains("+DATA"))
            {
                lock (tagMemoryLock)
                {
                    if (TagMemory == null)
                    {
                        return;
                    }
                    // CurrentMemoryBlock selects the row to fill. A row outside the array is
                    // ignored, and so is a payload whose length differs from the row width at the
                    // check below.
                    if (CurrentMemoryBlock < 0 || CurrentMemoryBlock >= TagMemory.GetLength(0))
                    {
                        return;
                    }
                    var res = answer.Substring(answer.IndexOf(":") + 1);
                    if (res.Length == TagMemory.GetLength(1))
                    {
                        for (var i = 0; i < res.Length; i++)
                        {
                            try
                            {
                                TagMemory[CurrentMemoryBlock, i] = Convert.ToByte(res[i]);
                            }
                            catch (Exception)
                            {
                                TagMemory[CurrentMemoryBlock, i] = 0;
                            }
                        }
                        // readTagMemoryBlockSuccess is set only here, once a full row has been
                        // copied.
                        readTagMemoryBlockSuccess = true;
                        TagMemoryReadWriteProgress[CurrentMemoryBlock] = 2;
                        // The progress event passes true in both the success and the error branch
                        // of this read parser. The write parser passes false.
                        OnReadWriteTagMemRowProgress(new ReadWriteTagMemProgressEventArgs(currentMemoryBlock, true));
                    }
                }
            }
            else
            {
                if (answer.Equals("OK"))
                {
                    WaitForConfirmation = RequestType.None;
                    return;
                }
                // An "ERROR" clears only the current row and marks only that row's progress as 0,
                // leaving the other blocks as they were.
                if (answer.StartsWith("ERROR"))
                {
                    lock (tagMemoryLock)
                    {
                        for (var i = 0; i < TagMemory.GetLength(1); i++)
                        {
                            TagMemory[CurrentMemoryBlock, i] = 0;
                        }
                    }
                    TagMemoryReadWriteProgress[CurrentMemoryBlock] = 0;
                    OnReadWriteTagMemRowProgress(new ReadWriteTagMemProgressEventArgs(currentMemoryBlock, true));
                    WaitForConfirmation = RequestType.None;
                }
            }
        }
        #endregion Get Tag Memory Bunch

        #region Write Tag Memory Bunch
        /// <summary>
        /// Interprets the answer to the Write Block Request
        /// </summary>
        private void ParseWriteTagMemoryBlockAnswer(string answer)
        {
            // An "OK" marks the current block as 1 and reports progress with false. The lock
            // request below is queued before the wait is cleared and before the success flag is
            // set.
            if (answer.Equals("OK"))
            {
                TagMemoryReadWriteProgress[CurrentMemoryBlock] = 1;
                OnReadWriteTagMemRowProgress(new ReadWriteTagMemProgressEventArgs(currentMemoryBlock, false));
                lock (requestInfoLock)
                {
                    // A block is locked right after being written only when a UID is associated
                    // with the request and RequestBlocksToLock flags that block. The length check
                    // keeps an index beyond the array from being read. requestInfoLock keeps the
                    // UID and the flag array consistent while they are read.
                    if (!String.IsNullOrEmpty(RequestAssociatedUid) && RequestBlocksToLock != null &&
                        RequestBlocksToLock.Length > currentMemoryBlock && RequestBlocksToLock[currentMemoryBlock])
                    {
                        LockTransponderBlock(RequestAssociatedUid, currentMemoryBlock);
                    }
                }
                WaitForConfirmation = RequestType.None;
                writeTagMemoryBlockSuccess = true;
                return;
            }
            // On "ERROR" the block's progress goes back to 0 and writeTagMemoryBlockSuccess
            // becomes false. Any other line is ignored.
            if (answer.StartsWith("ERROR"))
            {
                TagMemoryReadWriteProgress[CurrentMemoryBlock] = 0;
                OnReadWriteTagMemRowProgress(new ReadWriteTagMemProgressEventArgs(currentMemoryBlock, false));
                WaitForConfirmation = RequestType.None;
                writeTagMemoryBlockSuccess = false;
            }
        }
        #endregion Write Tag Memory Bunch

        #endregion MemoryAnswer Parsing

        #region RFID Tag Info Parsing

        /// <summary>
        /// Interprets the answer to the Inventory Request saves the founded UIDs
        /// and marks the request as finished when the reader sends the OK after the 
        /// reading is complete
        /// </summary>
        private void ParseInventoryScanAnswer(string answer)
        {
            // Each line with "UID=" reports one tag. The UID is the 16 characters after "UID=".
            // The first RSSI value is everything between "RSSI=" and the first slash, and the
            // second is only the single character after that slash. For example,
            // "UID=E004015000000001,RSSI=12/3" gives UID "E004015000000001", rssi1 12 and rssi2 3.
            if (answer.Contains("UID="))
            {
                string uid;
                short rssi1 = -1;
                short rssi2 = -1;
                uid = answer.Substring(answer.IndexOf("UID=") + 4);
                uid = uid.Substring(0, 16);
                var rssi = answer.Substring(answer.IndexOf("RSSI=") + 5);
                var rssi1S = rssi.Substring(0, rssi.IndexOf("/"));
                var rssi2S = rssi.Substring(rssi.IndexOf("/") + 1, 1);

                // short.Parse throws FormatException for non-numeric text, and nothing here
                // catches it.
                rssi1 = short.Parse(rssi1S);
                rssi2 = short.Parse(rssi2S);

                // Tags found by the inventory scan are recorded with antenna 0, no memory, zero
                // blocks, an empty type and temperature 0. AddRfidTag merges them with any
                // existing entry that has the same UID.
                AddRfidTag(uid, rssi1, rssi2, 0, null, 0, "", 0);
                return;
            }

            // Only the closing "OK" ends the scan. "ERROR" and any other line without "UID=" are
            // ignored here.
            if (answer.Equals("OK"))
            {
                WaitForConfirmation = RequestType.None;
                OnInventoryScanComplete();
            }

        }

        #endregion RFID Tag Info Parsing

        #region HF Field Parsing

        /// <summary>
        /// Interprets the answer to the Get Hf Field Status Request and saves the Hf Field Status
        /// </summary>
        private void ParseUpdateHfFieldStatusAnswer(string answer)
        {
            if (answer.Contains("+RF=") || answer.Contains("+RF:"))
            {
                // Accepts either "+RF=" or "+RF:" followed by digits. Substring(4) drops those
                // four prefix characters, so "+RF=1" stores 1.
                var regex = new Regex(@"\+RF[:=][0-9]+");
                var match = regex.Match(answer);
                if (match.Success)
                {
                    HfFieldStatus = Convert.ToInt16(match.Value.Substring(4));
                    OnHfFieldStatusUpdateSuccessful();
                }
                // The data line returns without ending the wait. The closing "OK" does that, and
                // "ERROR" additionally raises the failure event.
                return;
            }
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnHfFieldStatusUpdateFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// Interprets the answer to the Change Hf Field Status Request and set the new value if it was successful
        /// </summary>
        private void ParseChangeHfFieldStatusAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                // newHfFieldStatusToSet holds the value that was requested. It is applied only
                // when the reader confirms with "OK", so after an "ERROR" HfFieldStatus keeps its
                // previous value.
                HfFieldStatus = newHfFieldStatusToSet;
                OnChangeHfFieldStatusSuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnChangeHfFieldStatusFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        #endregion HF Field Parsing

        #region other Parsing

        #region Power State

        /// <summary>
        /// Interprets the answer to the Set Hf Power Request
        /// </summary>
        private void ParseSetHfPowerAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnSetHfPowerSuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnSetHfPowerFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        #endregion Power State

        #region Sounds

        /// <summary>
        /// Interprets the answer to the Play Sound Request
        /// </summary>
        private void ParsePlaySoundAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnPlaySoundSuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnPlaySoundFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        #endregion Sounds

        #region Iso14443A

        /// <summary>
        /// Interprets the answer to the TransmitIso14443A Request
        /// </summary>
        private void ParseTransceiveIso14443AAnswer(string answer)
        {
            // requestAnswer holds the hex text saved from the "+TRANSCEIVE=" line that precedes
            // the "OK". If no such line arrived, the request is reported as failed.
            if (answer.Equals("OK"))
            {
                if (requestAnswer != null)
                {
                    // Each pair of hex digits becomes one byte, so "9000" gives {0x90, 0x00}. With
                    // an odd digit count, the array length rounds down and the Substring for the
                    // last lone digit throws, which the empty catch absorbs. A pair that is not
                    // valid hex leaves that byte at 0.
                    var ret = new byte[requestAnswer.ToString().Length / 2];

                    for (var i = 0; i < requestAnswer.ToString().Length; i += 2)
                    {
                        try
                        {
                            var substr = requestAnswer.ToString().Substring(i, 2);
                            ret[i / 2] = byte.Parse(substr, System.Globalization.NumberStyles.HexNumber);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    OnTransceiveIso14443ASuccessful(new ByteArrayEventArgs(ret));
                }
                else
                {
                    OnTransceiveIso14443AFailed();
                }
                waitForConfirmation = RequestType.None;
                return;
            }
            // Only an exact "ERROR" line counts here. A line with text after "ERROR" falls through
            // and, lacking the "+TRANSCEIVE=" prefix, is ignored.
            if (answer.Equals("ERROR"))
            {
                OnTransceiveIso14443AFailed();
                waitForConfirmation = RequestType.None;
                return;
            }
            // "+TRANSCEIVE=" is 12 characters long. The length test requires at least one hex
            // digit after it, and the remainder is kept until the closing "OK".
            if (answer.StartsWith("+TRANSCEIVE=") && answer.Length > 12)
            {
                requestAnswer = answer.Substring(12);
            }
        }

        /// <summary>
        /// Interprets the answer to the SelectIso14443A Request
        /// </summary>
        private void ParseSelectIso14443AAnswer(string answer)
        {
            // Like the transceive parser, this one matches "OK" and "ERROR" exactly, so other
            // lines are ignored.
            if (answer.Equals("OK"))
            {
                OnSelectIso14443ASuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.Equals("ERROR"))
            {
                OnSelectIso14443AFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        #endregion Iso14443A

        #region Reader Informations

        /// <summary>
        /// Interprets the answer to the UpdateReaderInformation Request
        /// </summary>
        private void ParseUpdateReaderInformationsAnswer(string answer)
        {
            // A serial line such as "S/N 12345" stores "12345", since Substring(4) skips "S/N ".
            // The test order matters: a line containing both "S/N" and "FW" is treated only as a
            // serial line.
            if (answer.Contains("S/N"))
            {
                var regex = new Regex(@"S/N [0-9]+");
                var match = regex.Match(answer);
                if (match.Success)
                {
                    SerialNumber = match.Value.Substring(4);
                }
                return;
            }
            if (answer.Contains("FW"))
            {
                // For a line like "FW 2.1, Build 345, <date>", the version is "2.1". After the
                // first comma the code skips two characters (the comma and a space), reads "Build
                // 345" as build "345", and keeps everything after the next comma and space as the
                // date text. Without a second comma the date is set to an empty string.
                var regex = new Regex(@"FW [0-9]+(\.[0-9]+)?");
                var match = regex.Match(answer);
                if (match.Success)
                {
                    FirmwareVersion = match.Value.Substring(3);
                }
                if (answer.Contains(','))
                {
                    answer = answer.Substring(answer.IndexOf(',') + 2);
                    regex = new Regex(@"Build [0-9]+");
                    match = regex.Match(answer);
                    if (match.Success)
                    {
                        FirmwareBuild = match.Value.Substring(6);
                    }
                    if (answer.Contains(','))
                    {
                        FirmwareDate = answer.Substring(answer.IndexOf(',') + 2);
                    }
                    else
                    {
                        FirmwareDate = "";
                    }
                }
                return;
            }
            // The data lines only store fields. Listeners learn of the new values through the
            // success event raised on "OK".
            if (answer.Equals("OK"))
            {
                OnGetReaderInformationsSuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnGetReaderInformationsFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        #endregion Reader Informations

        #region Antenna Handling

        /// <summary>
        /// Interprets the answer to the ActivateAntenna Request if the antenna was switched
        /// </summary>
        private void ParseActivateAntennaAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnActivateAntennaSuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnActivateAntennaFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        #endregion Antenna Handling

        #region Firmware Handling

        /// <summary>
        /// reads the bytes and sends some answers according to the sequence, at the end the update is done
        /// </summary>
        private void InterpretUpdateCommand(byte answer)
        {
            // Interprets single bytes from the device during an update. When updateStep is 1, this
            // byte resets the packet counter to 0, moves to step 2 and sends the first packet. In
            // any other step it advances to the next packet and sends it.
            if (answer == 0x18)
            {
                if (updateStep == 1) // there were two STX a second time, so the update has begun
                {
                    CurrentUpdatePacket = 0;
                    updateStep = 2;
                    sendUpdatePacket();
                }
                else
                {
                    // The property takes its lock separately for the read and for the write, so
                    // this increment is two locked operations rather than one.
                    CurrentUpdatePacket++;
                    sendUpdatePacket();
                }
                return;
            }
            if (answer == 0x0D) // CR
            {
                // Packets carry 4 firmware bytes each, so a CR after packet p completes the update
                // once (p + 1) * 4 reaches the firmware length. For a 10-byte firmware, packets 0,
                // 1 and 2 cover bytes 0–3, 4–7 and 8–9, and the CR after packet 2 gives 12 >= 10,
                // which finishes the update. The port is closed before the progress and success
                // events are raised.
                if ((CurrentUpdatePacket + 1) * 4 >= firmware.Length)
                {
                    CloseSerialPort();
                    OnUpdateProgressChanged();
                    OnUpatedSuccessful();

                    UpdateInProgress = false;
                }
                else
                {
                    OnUpdateProgressChanged();
                }
                return;
            }
            // The 0x04 byte ends the update as failed without closing the serial port.
            if (answer == 0x04) // Exit
            {
                OnUpdatedFailed();
                UpdateInProgress = false;
                return;
            }
            // A zero byte sends the current packet again without advancing the counter.
            if (answer == 0x00)
            {
                sendUpdatePacket();
                return;
            }
            // Any other byte is converted to a char whose value is discarded, so it has no effect
            // on the update.
            try
            {
                Convert.ToChar(answer);
            }
            catch
            {
            }
        }

        #endregion Firmware Handling

        #region Reader Control

        #region Reset

        /// <summary>
        /// Parses the reader reset answer
        /// </summary>
        private void ParseReaderResetAnswer(string answer, bool switchMode)
        {
            // OK and ERROR clear the wait, and one handler serves both a reset and a mode switch.
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                if (switchMode)
                {
                    OnSwitchModeSuccessful();
                }
                else
                {
                    OnReaderResetSuccessful();
                }
                return;
            }
            // An "ERROR" after a plain reset only ends the wait. Only a mode switch has a failure
            // event to raise.
            if (answer.StartsWith("ERROR"))
            {
                waitForConfirmation = RequestType.None;
                if (switchMode)
                {
                    OnSwitchModeFailed();
                }
            }
        }

        #endregion Reset

        #region Certificates

        /// <summary>
        /// Interprets the answer to the GetChallenge Request
        /// </summary>
        private void ParseGetChallengeAnswer(string answer)
        {
            // RequestAnswer is filled from the "+CHALLENGE=" line that comes before "OK". If it is
            // null when "OK" arrives, the request is reported as failed.
            if (answer.Equals("OK"))
            {
                if (RequestAnswer != null)
                {
                    OnGetChallengeSuccessful(new StringEventArgs(RequestAnswer.ToString()));
                }
                else
                {
                    OnGetChallengeFailed();
                }
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.Equals("ERROR"))
            {
                OnGetChallengeFailed();
                waitForConfirmation = RequestType.None;
                return;
            }
            // "+CHALLENGE=" is 11 characters long, and the length test requires at least one
            // character after it.
            if (answer.StartsWith("+CHALLENGE=") && answer.Length > 11)
            {
                RequestAnswer = answer.Substring(11);
            }
        }

        #endregion Certificates

        #region Battery

        /// <summary>
        /// Interprets the answer to the Change Battery Charge State Request
        /// </summary>
        private void ParseChangeBatteryChargeStateAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnChangeBatteryChargeStateSuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnChangeBatteryChargeStateFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// Interprets the answer to the Change Battery Charge Current Request
        /// </summary>
        private void ParseChangeBatteryChargeCurrentAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnChangeBatteryCurrentSuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnChangeBatteryCurrentFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        #region Get Battery Informations

        /// <summary>
        /// Interprets the answer to the Get Battery Voltage Request
        /// </summary>
        private void ParseGetBatteryVoltageAnswer(string answer)
        {
            // For the battery queries the success event is raised by the data line itself, so the
            // closing "OK" only ends the wait. If the value fails to parse, the exception is
            // swallowed and no result event of either kind is raised.
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnGetBatteryVoltageFailed();
                waitForConfirmation = RequestType.None;
                return;
            }
            // "+PC_FUEL_VOLT=" is 14 characters long, so "+PC_FUEL_VOLT=3700" yields 3700.
            if (answer.StartsWith("+PC_FUEL_VOLT=") && answer.Length > 14)
            {
                try
                {
                    var retVal = Convert.ToInt32(answer.Substring(14));
                    OnGetBatteryVoltageSuccessful(new IntegerEventArgs(retVal));
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Interprets the answer to the Get Battery Current Request
        /// </summary>
        private void ParseGetBatteryCurrentAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnGetBatteryCurrentFailed();
                waitForConfirmation = RequestType.None;
                return;
            }
            // The prefix "+PC_FUEL_CUR=" is 13 characters, so index 13 holds a possible minus sign
            // or the first digit; "+PC_FUEL_CUR=-250" gives -250 and "+PC_FUEL_CUR=250" gives 250.
            if (answer.StartsWith("+PC_FUEL_CUR=") && answer.Length > 13)
            {
                try
                {
                    var retVal = Convert.ToInt32(answer.Substring(answer[13] == '-' ? 14 : 13));
                    // The digits after the sign are parsed on their own, and the sign is applied
                    // afterwards when the result is reported.
                    if (answer[13] == '-')
                    {
                        OnGetBatteryCurrentSuccessful(new IntegerEventArgs(-retVal));
                    }
                    else
                    {
                        OnGetBatteryCurrentSuccessful(new IntegerEventArgs(retVal));
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Interprets the answer to the Get Battery Capacity Request
        /// </summary>
        private void ParseGetBatteryCapacityAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnGetBatteryCapacityFailed();
                waitForConfirmation = RequestType.None;
                return;
            }
            // "+PC_FUEL_CAP=" is 13 characters long, so the number starts at index 13.
            if (answer.StartsWith("+PC_FUEL_CAP=") && answer.Length > 13)
            {
                try
                {
                    var retVal = Convert.ToInt32(answer.Substring(13));
                    OnGetBatteryCapacitySuccessful(new IntegerEventArgs(retVal));
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Interprets the answer to the Get Battery Time Remaining Request
        /// </summary>
        private void ParseGetBatteryTimeRemainingAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnGetBatteryTimeRemainingFailed();
                waitForConfirmation = RequestType.None;
                return;
            }
            // "+PC_FUEL_REMAIN_TIME=" is 21 characters long. For example,
            // "+PC_FUEL_REMAIN_TIME=90" yields 90.
            if (answer.StartsWith("+PC_FUEL_REMAIN_TIME=") && answer.Length > 21)
            {
                try
                {
                    var retVal = Convert.ToInt32(answer.Substring(21));
                    OnGetBatteryTimeRemainingSuccessful(new IntegerEventArgs(retVal));
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Interprets the answer to the Get Battery Percentage Request
        /// </summary>
        private void ParseGetBatteryPercentAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnGetBatteryPercentFailed();
                waitForConfirmation = RequestType.None;
                return;
            }
            // "+PC_FUEL_PERCENT=" is 17 characters long. For example, "+PC_FUEL_PERCENT=80" yields
            // 80.
            if (answer.StartsWith("+PC_FUEL_PERCENT=") && answer.Length > 17)
            {
                try
                {
                    var retVal = Convert.ToInt32(answer.Substring(17));
                    OnGetBatteryPercentSuccessful(new IntegerEventArgs(retVal));
                }
                catch
                {
                    // ignored
                }
            }
        }

        #endregion Get Battery Informations

        #endregion Battery

        #region Standby and Wake-Up

        /// <summary>
        /// Interprets the answer to the Trf Standby Request
        /// </summary>
        private void ParseTrfStandbyAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnTrfStandbySuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnTrfStandbyFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// Interprets the answer to the Trf Wake-Up Request
        /// </summary>
        private void ParseTrfWakeUpAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnTrfWakeUpSuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnTrfWakeUpFailed();
                waitForConfirmation = RequestType.None;
            }
        }

        #endregion Standby and Wake-Up

        #endregion Reader Control

        #region Ckpp Support

        #region EmvCo Test

        /// <summary>
        /// Interprets the answer to the EmvCo Test Request
        /// </summary>
        private void ParseEmvCoTestAnswer(string answer)
        {
            // Runs a test sequence driven by emvCoTestState. State 0 answers the select, state 1
            // handles the transceive rounds and state 2 answers the deselect. Each step queues the
            // next command at high priority. A failure in a transceive round is only recorded in
            // emvCoTestHasFailed and emvCoErrorMessage, and the outcome is reported once the
            // deselect completes.
            switch (emvCoTestState)
            {
                // select
                case 0:
                    {
                        // A successful select clears any failure left over from an earlier run and
                        // queues the fixed first transceive command.
                        if (answer.Equals("OK"))
                        {
                            emvCoTestHasFailed = false;
                            AddRequestToQueue(
                                new Request(@"AT+Transceive,00a404000E325041592E5359532E444446303100" + "\r\n",
                                    RequestType.EMVcoTest), RequestPriority.High);
                            waitForConfirmation = RequestType.None;
                            break;
                        }
                        // A failed select is reported at once under the name "Select", and no
                        // deselect is queued.
                        if (answer.StartsWith("ERROR"))
                        {
                            OnEmvCoTestFailed(new StringEventArgs("Select"));
                            waitForConfirmation = RequestType.None;
                            break;
                        }
                        break;
                    }
                // Transceive
                case 1:
                    {
                        if (answer.Equals("OK"))
                        {
                            // The stored line must be at least 16 characters long: the
                            // 12-character "+TRANSCEIVE=" prefix plus a four-digit status at the
                            // least. A shorter line fails the round and moves on to the deselect.
                            if (emvCoTestMessage.Length < 16)
                            {
                                emvCoTestHasFailed = true;
                                emvCoErrorMessage = "Transceive";
                                AddRequestToQueue(new Request("AT+Deselect\r\n", RequestType.EMVcoTest),
                                    RequestPriority.High);
                            }
                            else
                            {
                                // Drops the prefix and requires the reply to end in the status
                                // "9000". A reply containing the fixed marker text ends the rounds
                                // with a deselect and no failure. Any other reply, minus its last
                                // four digits, is sent back as the next command. For example,
                                // "+TRANSCEIVE=ABCD9000" leads to "AT+Transceive,ABCD".
                                var message = emvCoTestMessage.Substring(12);
                                if (!message.EndsWith("9000"))
                                {
                                    emvCoTestHasFailed = true;
                                    emvCoErrorMessage = "Transceive";
                                    AddRequestToQueue(new Request("AT+Deselect\r\n", RequestType.EMVcoTest),
                                        RequestPriority.High);
                                }
                                else if (message.Contains("454F5420436F6D6D616E64"))
                                {
                                    AddRequestToQueue(new Request("AT+Deselect\r\n", RequestType.EMVcoTest),
                                        RequestPriority.High);
                                }
                                else
                                {
                                    // A reply consisting of the status alone leaves nothing to
                                    // send back, so the round is counted as failed.
                                    if (message.Length > 4)
                                    {
                                        AddRequestToQueue(
                                            new Request(
                                                "AT+Transceive," + message.Substring(0, message.Length - 4) + "\r\n",
                                                RequestType.EMVcoTest), RequestPriority.High);
                                    }
                                    else
                                    {
                                        emvCoTestHasFailed = true;
                                        emvCoErrorMessage = "Transceive";
                                        AddRequestToQueue(new Request("AT+Deselect\r\n", RequestType.EMVcoTest),
                                            RequestPriority.High);
                                    }
                                }
                            }
                            // The stored reply is cleared after every "OK" so that the next round
                            // starts empty.
                            emvCoTestMessage = "";
                            waitForConfirmation = RequestType.None;
                            break;
                        }
                        // The data line is only stored here. It is evaluated when the round's "OK"
                        // arrives.
                        if (answer.StartsWith("+TRANSCEIVE="))
                        {
                            emvCoTestMessage = answer;
                            break;
                        }
                        // A transceive error still queues the deselect, so the failure is reported
                        // from state 2 under the name "Transceive".
                        if (answer.StartsWith("ERROR"))
                        {
                            emvCoTestMessage = "";
                            emvCoTestHasFailed = true;
                            emvCoErrorMessage = "Transceive";
                            AddRequestToQueue(new Request("AT+Deselect\r\n", RequestType.EMVcoTest),
                                RequestPriority.High);
                            waitForConfirmation = RequestType.None;
                            break;
                        }
                        break;
                    }
                case 2:
                    {
                        // The deselect's "OK" decides the outcome. It reports the recorded step
                        // name if a transceive round failed, and success otherwise.
                        if (answer.Equals("OK"))
                        {
                            if (emvCoTestHasFailed)
                            {
                                OnEmvCoTestFailed(new StringEventArgs(emvCoErrorMessage));
                            }
                            else
                            {
                                OnEmvCoTestSuccessful();
                            }
                            waitForConfirmation = RequestType.None;
                            break;
                        }
                        if (answer.StartsWith("ERROR"))
                        {
                            OnEmvCoTestFailed(new StringEventArgs("Deselect"));
                            waitForConfirmation = RequestType.None;
                        }
                        break;
                    }
            }
        }

        #endregion EmvCo Test

        #region Keys and Signing

        /// <summary>
        /// Parse the answer to the SetSigningKey Request
        /// </summary>
        private void ParseSetSigningKeyAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnSetSigningKeySuccessful();
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnSetSigningKeyFailed(new StringEventArgs(""));
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// Parse the answer to the SignTransponder Request
        /// </summary>
        private void ParseSignTransponderAnswer(string answer)
        {
            // The success line itself ends the wait, and a later "OK" is not handled here. The UID
            // is the text between "+UID=" and the first comma, so "+UID=E0040150, signed" gives
            // "E0040150".
            if (answer.StartsWith("+UID=") && answer.EndsWith(", signed"))
            {
                OnSignTransponderSuccessful(new StringEventArgs(answer.Substring(5, answer.IndexOf(',') - 5)));
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                // The failure text is everything after the first six characters of the "ERROR"
                // line, or empty if nothing follows. For example, "ERROR timeout" gives "timeout".
                OnSignTransponderFailed(new StringEventArgs(answer.Length > 6 ? answer.Substring(6) : ""));
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// Parse the answer to the VerifyTransponder Request
        /// </summary>
        private void ParseVerifyTransponderAnswer(string answer)
        {
            // Verification follows the same pattern as signing, except that the line must end with
            // ", verified".
            if (answer.StartsWith("+UID=") && answer.EndsWith(", verified"))
            {
                OnVerifyTransponderSuccessful(new StringEventArgs(answer.Substring(5, answer.IndexOf(',') - 5)));
                waitForConfirmation = RequestType.None;
                return;
            }
            if (answer.StartsWith("ERROR"))
            {
                OnVerifyTransponderFailed(new StringEventArgs(answer.Length > 6 ? answer.Substring(6) : ""));
                waitForConfirmation = RequestType.None;
            }
        }

        #endregion Keys and Signing

        #endregion Ckpp Support

        #region Other

        #region Testing

        /// <summary>
        /// creates some test tag uids
        /// </summary>
        private string createUID(int i)
        {
            // Builds a test UID from "E", the part of portName from its fifth character on
            // (left-padded with zeros to three characters), and the counter i padded to 12 digits
            // for i below 100000. For example, portName "ABCD7" and i = 42 give "E" + "007" +
            // "0000000000" + "42" = "E007000000000042", which is 16 characters.
            var uid = "E";
            for (int j = portName.Substring(4).Length; j < 3; j++)
            {
                uid += "0";
            }
            uid += portName.Substring(4);
            if (i >= 10000)
            {
                uid += "0000000";
            }
            else if (i >= 1000)
            {
                uid += "00000000";
            }
            else if (i >= 100)
            {
                uid += "000000000";
            }
            else if (i >= 10)
            {
                uid += "0000000000";
            }
            else
            {
                uid += "00000000000";
            }
            uid += i;
            return uid;
        }

        /// <summary>
        /// creates some tag uids with the possibility to have many tags with the same memory
        /// </summary>
        private void ConfigureTestReader(int antennaCount, int tagCount)
        {
            // Sets the antenna count and raises its update event before any tags are added.
            AntennaeCount = antennaCount;
            OnUpdateAntennaCountSuccessful();

            // The same UID is added on antennas 1 and 2, so the second call merges into the first
            // tag instead of creating a new one. The result is one tag seen by two antennas.
            var uid1 = createUID(1);
            AddRfidTag(uid1, 3, 3, 1, "GALNEREL TAG MEMORY CONTENT              ", 4, "ISO 15693",0);
            AddRfidTag(uid1, 5, 5, 2, "GALNEREL TAG MEMORY CONTENT              ", 4, "ISO 15693",0);
        }

        /// <summary>
        /// Re-adds the stress test tag signal with a new antenna
        /// </summary>
        private void StressTest()
        {
            // With an empty list it returns at once. Otherwise the loop never exits and blocks the
            // calling thread indefinitely.
            if (TagList.Count == 0)
            {
                return;
            }
            while (true) 
            {
                // Moves the test tag to the next antenna, cycling from 1 up to 96 and back to 1.
                // An antenna value outside that range restarts at 1. If the removal empties the
                // tag's antenna list, the tag is removed and then added again. In demo mode the
                // removal is skipped, so antennas are only added.
                RemoveRfidTagAntenna(currentTestUid, currentTestAnt);
                if (currentTestAnt >= 96 || currentTestAnt < 1)
                    currentTestAnt = 1;
                else
                    currentTestAnt++;
                AddRfidTag(currentTestUid, 1, 2, currentTestAnt, currentTestMem, 4, "TEST TYPE",0);
                Thread.Sleep(250); //wait so new antenna can be displayed
            }
        }

        #endregion Testing

        #endregion Other

        #endregion other Parsing

        #endregion Private Methods

        #region Public Methods

        #region Reader

        #region Reader Control

        /// <summary>
        /// Switches the Reader Mode to HID
        /// </summary>
        public void SwitchModeToHID()
        {
            // No answer will be received after this command is sent
            AddRequestToQueue(new Request(null, RequestType.SwitchMode));
        }

        #endregion Reader Control

        #region Update Handling

        /// <summary>
        /// The packet that is currently sent to the device during updating
        /// </summary>
        public int CurrentUpdatePacket
        {
            // Each read and each write takes currentUpdatePacketLock, so other threads, such as a
            // progress display, can read the counter while the update runs.
            get
            {
                int retVal;
                lock (currentUpdatePacketLock)
                {
                    retVal = currentUpdatePacket;
                }
                return retVal;
            }
            private set
            {
                lock (currentUpdatePacketLock)
                {
                    currentUpdatePacket = value;
                }
            }
        }

        /// <summary>
        /// Amount of packets needed for this update
        /// </summary>
        public int TotalUpdatePackets
        {
            // Reads and writes are guarded by totalUpdatePacketsLock, in the same way as for
            // CurrentUpdatePacket.
            get
            {
                int retVal;
                lock (totalUpdatePacketsLock)
                {
                    retVal = totalUpdatePackets;
                }
                return retVal;
            }
            private set
            {
                lock (totalUpdatePacketsLock)
                {
                    totalUpdatePackets = value;
                }
            }
        }

        /// <summary>
        /// Sends one update packet
        /// </summary>
        private void sendUpdatePacket()
        {
            // A packet is 0x18, then two bytes per firmware byte, then 0x0D. With up to 4 firmware
            // bytes per packet, a full packet is 10 bytes.
            var bEndUpdate = new byte[] { 0x18, 0x0D };
            // Requesting a packet beyond the end of the firmware ends the update as failed,
            // whether or not the one-byte write succeeds.
            if (CurrentUpdatePacket * 4 >= firmware.Length)
            {
                try
                {
                    // send Update failed EM4100, 0x18 is STX which means instant STX
                    MySerialPort.Write(encodedBits, 18, 1);
                    UpdateInProgress = false;
                    OnUpdatedFailed();
                }
                catch (Exception)
                {
                    UpdateInProgress = false;
                    OnUpdatedFailed();
                }
                return;
            }
            // The last packet may be shorter. For a 10-byte firmware, packet 2 carries 2 bytes and
            // is 6 bytes long.
            var length = Math.Min(4, firmware.Length - CurrentUpdatePacket * 4);

            var outBytes = new byte[length * 2 + 2];

            outBytes[0] = bEndUpdate[0];
            for (var i = 0; i < length; i++)
            {
                // Each firmware byte is split into its low nibble and then its high nibble. Each
                // nibble is passed through encode_4b5b, and its position (0–7) within the packet
                // is placed in the top three bits. Because the shift binds tighter than the OR,
                // the second firmware byte (i = 1) gets positions 2 and 3, which is 0x40 and 0x60
                // OR'd onto the encoded nibbles.
                outBytes[i * 2 + 1] = (byte)(encode_4b5b((byte)(firmware[CurrentUpdatePacket * 4 + i] & 0x0F)) | (i * 2) << 5);
                outBytes[i * 2 + 2] = (byte)(encode_4b5b((byte)(firmware[CurrentUpdatePacket * 4 + i] >> 4)) | (i * 2 + 1) << 5);
            }
            outBytes[length * 2 + 1] = bEndUpdate[1];
            try
            {
                // A failed write ends the update as failed. The exception is not rethrown.
                MySerialPort.Write(outBytes, 0, length * 2 + 2);
            }
            catch (Exception)
            {
                // emc Probably has been removed: the update ends as failed
                UpdateInProgress = false;
                OnUpdatedFailed();
            }
        }

        #endregion Update Handling

        #endregion Reader

        #region RfidTags

        #region Tag Handling

        /// <summary>
        /// Adds our removes RfidTag depending on the given action
        /// </summary>
        /// <param name="uid">UID of the Tag</param>
        /// <param name="rssiValue1">The first RSSI Value of the Tag</param>
        /// <param name="rssiValue2">The second RSSI Value of the Tag</param>
        /// <param name="antennaNumber">The antenna id by which the Tag was found </param>
        /// <param name="tagMemory">Memory of the current RFID Tag, this is the memory of the selected block</param>
        /// <param name="blockCount">number of blocks in the tag memory</param>
        /// <param name="type">Type of the currently active Tag</param>
        /// <param name="temperature">The Temperature of the tag in °C</param>
        private void AddRfidTag(string uid, short rssiValue1, short rssiValue2, short antennaNumber, string tagMemory, int blockCount, string type, int temperature)
        {
            lock (tagList)
            {
                // Runs entirely under the tagList lock, so the lookup, the merge and the change
                // event cannot interleave with a removal or a read.
                var tempAntenna = new RfidAntenna(antennaNumber, rssiValue1, rssiValue2);

                // check last digit of temperature
                var doTemperatureCheck = temperature % 10;
                int validTemperature = temperature;

                // Rounds the temperature to the nearest multiple of ten, with a last digit of 5
                // rounding up: 23 becomes 20, 25 becomes 30 and 37 becomes 40. For negative values
                // the C# remainder is negative, so the result moves toward zero: -23 and -27 both
                // become -20.
                if (doTemperatureCheck >= 5)
                {
                    // round digit to return it at the nought in the end
                    validTemperature += 10 - doTemperatureCheck;
                }
                else
                {
                    validTemperature -= doTemperatureCheck;
                }

                //look for an existing tag
                for (int i=0 ; i < TagList.Count ; i++)
                {
                    // Tags are matched by exact, case-sensitive UID. An existing tag gets the
                    // antenna and the temperature merged in, and an update event is raised only if
                    // either merge reports a change.
                    if (TagList[i].Uid == uid)
                    {
                        // substitute the rssi value if it is a new one else add it to the list
                        bool isDifferent = false;
                        if (TagList[i].AddAntenna(tempAntenna))
                        {
                            isDifferent = true;
                        }
                        if (TagList[i].UpdateTemperature(validTemperature))
                        {
                            isDifferent = true;
                        }

                        // only update when the temperature value differs and it is a different temperature (not just an other measured sub value)
                        if (isDifferent)
                        {
                            // Listeners receive a clone rather than the stored tag.
                            OnTagChanged(new TagChangedEventArgs(TagListAction.TagUpdated, (TagList[i].Clone() as RfidTag)));
                        }
                        return;
                    }
                }
                // create new tag because it wasn't recorded yet
                var tempTag = new RfidTag(uid, tempAntenna, tagMemory, blockCount, type ?? "", validTemperature);
                TagList.Add(tempTag);
                OnTagChanged(new TagChangedEventArgs(TagListAction.TagAdded, tempTag.Clone() as RfidTag));
            }
        }

        /// <summary>
        /// Change a Tag removing an antenna from it or removing it completely
        /// </summary>
        /// <param name="uid">UID of the Tag</param>
        /// <param name="antennaNumber">The antenna id by which the Tag was found </param>
        private void RemoveRfidTagAntenna(string uid, short antennaNumber)
        {
            // Takes tagList and then demoModeLock, the same order the getters use. In demo mode
            // nothing is ever removed.
            lock (tagList)
            {
                lock (demoModeLock)
                {
                    if (demoMode) return;
                }
                for (var i = 0; i < TagList.Count; i++)
                {
                    if (TagList[i].Uid == uid)
                    {
                        TagList[i].RemoveAntenna(antennaNumber);

                        // Removing the tag's last antenna removes the whole tag. The clone is
                        // taken before RemoveAt so that the removal event still carries the tag's
                        // data. An unknown UID changes nothing and raises no event.
                        if (TagList[i].AntennaList.Count == 0)
                        {
                            var tempTag = TagList[i].Clone() as RfidTag;
                            TagList.RemoveAt(i);
                            OnTagChanged(new TagChangedEventArgs(TagListAction.TagRemoved, tempTag));
                        }
                        else
                        {
                            OnTagChanged(new TagChangedEventArgs(TagListAction.TagUpdated, TagList[i].Clone() as RfidTag));
                        }
                        return;
                    }
                }
            }
        }

        #endregion Tag Handling

        #region Tag Informations

        /// <summary>
        /// Gets a List of RfidTags
        /// </summary>
        public List<RfidTag> GetTagList()
        {
            lock (tagList)
            {
                lock (demoModeLock)
                {
                    // In demo mode tags are hidden unless showTags is set. A new list of clones is
                    // returned, so changes made by the caller do not reach the stored tags.
                    if (demoMode && !showTags)
                    {
                        return new List<RfidTag>();
                    }
                    var retList = new List<RfidTag>();
                    foreach (var tag in tagList)
                    {
                        retList.Add(tag.Clone() as RfidTag);
                    }
                    return retList;
                }
            }
        }

        /// <summary>
        /// Gets an RfidTag
        /// </summary>
        /// <param name="uid">UID of the tag to find</param>
        /// <returns>if the tag is in list it will be returned, else null</returns>
        public RfidTag GetTag(string uid)
        {
            lock (tagList)
            {
                lock (demoModeLock)
                {
                    // Returns null both when tags are hidden in demo mode and when no tag has the
                    // exact UID.
                    if (demoMode && !showTags)
                    {
                        return null;
                    }
                    for (var i = 0; i < tagList.Count; i++)
                    {
                        if (tagList[i].Uid == uid)
                        {
                            return (RfidTag)tagList[i].Clone();
                        }
                    }
                }
            }
            return null;
        }

        #endregion Tag Informations

        #endregion RfidTags

        #region Other

        #region Other Requests

        #region Sounds

        /// <summary>
        /// Makes the RFID Reader Play a Sound for the entered amount of time
        /// </summary>
        /// <param name="time">milliseconds for the reader to play the sound</param>
        public void PlaySound(int time)
        {
            // When sound is not allowed or the time is negative, nothing is queued and no event is
            // raised. A time of 500 sends "ATS 500\r\n".
            if (!AllowSoundPlay || time < 0)
            {
                return;
            }
            AddRequestToQueue(new Request(@"ATS " + time + "\r\n", RequestType.PlaySound));
        }

        #endregion Sounds

        #region Iso 14443

        #region Iso 14443A

        /// <summary>
        /// Transmits the bytes directly and returns an answer
        /// </summary>
        /// <param name="dataOut">Bytes to transmit to the reader</param>
        public void TransceiveISO14443A(byte[] dataOut)
        {
            // Each byte becomes two uppercase hex digits, so {0x00, 0xA4} produces
            // "AT+Transceive,00A4\r\n".
            var transReq = "AT+Transceive,";
            for (var i = 0; i < dataOut.Length; i++)
            {
                transReq += dataOut[i].ToString("X02");
            }
            transReq += "\r\n";
            AddRequestToQueue(new Request(transReq, RequestType.Iso14443ATransceive));
        }

        /// <summary>
        /// Sends the select command to the reader, this will select the first tag in the field
        /// </summary>
        public void SelectISO14443A()
        {
            AddRequestToQueue(new Request(@"AT+Select" + "\r\n", RequestType.Iso14443ASelect));
        }

        #endregion Iso 14443A

        #endregion Iso 14443

        #region Reader Information

        /// <summary>
        /// Gets some informations about the reader
        /// </summary>
        public void UpdateReaderInformations()
        {
            AddRequestToQueue(new Request(@"ATI" + "\r\n", RequestType.UpdateReaderInformations));
        }

        #endregion Reader Information

        #region Power State

        /// <summary>
        /// Sets the RF power going to the reader antenna
        /// </summary>
        /// <param name="power">1 - 15 Power amount to be set, 15 is full, 10 is standard</param>
        public void SetHfPower(short power)
        {
            // The power value is sent as given, so 10 produces "AT+P10\r\n". No range is enforced
            // here, and nothing is queued when AllowHfPowerSet is false.
            if (!AllowHfPowerSet)
            {
                return;
            }
            AddRequestToQueue(new Request(@"AT+P" + power + "\r\n", RequestType.SetHfPower));
        }

        #endregion Power State

        #region ISOSelect

        /// <summary>
        /// Selects the device that can be used, if all are activated, the device will select automatically, but maybe slower
        /// </summary>
        public void SelectIso(bool ISO15693, bool ISO14443A, bool ISO14443B)
        {
            // When ISO selection is disabled, the request is reported as failed immediately
            // through TriggerEvent and nothing is queued.
            if (!IsoselectEnabled)
            {
                TriggerEvent(false, RequestType.IsoSelection);
                return;
            }
            // The request carries the three flags in a fixed order: ISO15693, ISO14443A,
            // ISO14443B.
            AddRequestToQueue(new Request(new[] { ISO15693, ISO14443A, ISO14443B }, RequestType.IsoSelection));
        }

        #endregion ISOSelect

        #endregion Other Requests

        #endregion Other

        #endregion Public Methods
    }
}
