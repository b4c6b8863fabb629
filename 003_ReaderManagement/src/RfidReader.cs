/*
 * Turns the bytes that arrive on the reader's serial port into text lines and hands each line to
 * the parser for the request that is waiting for confirmation. DataReceivedHandler collects
 * characters into receivedData and cuts out complete lines at carriage returns. Tag arrival and
 * removal lines go to their own parsers, and every other line is dispatched by switching on
 * waitForConfirmation. Most Parse methods treat earlier lines as payload, store it in fields or
 * raise a success event, and reset waitForConfirmation to RequestType.None on a final "OK" or
 * "ERROR" line so the next request can be matched. Request results shared with other threads sit
 * behind requestInfoLock through the private properties.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.ServiceModel;
using System.Text.RegularExpressions;

namespace ReaderManagement
{
    /// <summary>
    /// Eine ausführliche Beschreibung des Protokolls für USB 3 und den RS232-Adapter ist im Dokument RFC_Kommandos_und_Funktionen.pdf zu finden (siehe Dokumentation).
    /// </summary>
    public partial class RfidReader
    {
        #region ParseAnswer
        /// <summary>
        /// Runs on the serial port's event thread. Everything happens under receivedDataLock, so
        /// two DataReceived events never interleave their bytes. The outer catch swallows every
        /// exception, so a failing parser never ends the handler. It does, however, drop the rest
        /// of the bytes read in that pass.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            string line;
            // receivedDataLock lets only one thread at a time append to and cut receivedData, and
            // all the parsers below run while it is held.
            lock (receivedDataLock)
            {
                try
                {
                    // When UpdateInProgress is set, bytes skip the line buffer and go one at a
                    // time to InterpretUpdateCommand, so no line parsing or request dispatch
                    // happens in that mode.
                    if (UpdateInProgress)
                    {
                        while (mySerialPort.BytesToRead > 0)
                        {
                            // The loop drains whatever the port holds at this moment and hands
                            // each byte on as soon as it is read.
                            InterpretUpdateCommand((byte)MySerialPort.ReadByte());
                        }
                    }
                    else
                        while (mySerialPort.BytesToRead > 0)
                        {
                            try
                            {
                                // Each byte becomes the char with the same code (0 to 255), so the
                                // protocol is read as single-byte text. If reading or converting
                                // throws, the catch leaves the read loop, and any bytes still
                                // waiting stay unread in this pass.
                                receivedData = receivedData + Convert.ToChar(MySerialPort.ReadByte());
                            }
                            catch
                            {
                                break;
                            }

                            // The buffer is checked after every byte, so a line is handed on as
                            // soon as its '\r' arrives. The loop repeats while a '\r' remains and
                            // stops early when ParseLine cannot cut a line.
                            while (receivedData.Contains("\r"))
                            {
                                // ignore empty lines
                                while (!String.IsNullOrEmpty(receivedData) && receivedData[0] == '\n')
                                    receivedData = receivedData.Substring(1);

                                line = null;
                                // ParseLine receives both arguments by ref, so it can set line and
                                // change the buffer. A false result leaves this inner loop and
                                // keeps the buffer for the bytes that follow.
                                if (!ParseLine(ref line, ref receivedData))
                                    break;

                                // Unsolicited tag reports are tried first. A line taken by either
                                // tag parser is not offered to the request parsers, so a pending
                                // request never treats a tag arrival or removal line as its
                                // answer.
                                if (!ParseLineForNewTag(line) && !ParseLineForTagRemoved(line))
                                {
                                    // waitForConfirmationLock keeps the pending request type from
                                    // changing while a line is matched to it and while its parser
                                    // resets it.
                                    lock (waitForConfirmationLock)
                                    {
                                        // ParseErrorMessage sees every non-tag line, whatever
                                        // request is pending, and it sees the line before the
                                        // request parser does.
                                        ParseErrorMessage(line);

                                        // The pending request type picks exactly one parser per
                                        // line, and RequestType.None or an unlisted type drops the
                                        // line. Three pairs share a parser and differ only in the
                                        // switchMode flag: ReadConfigRegister and SwitchModeRead,
                                        // WriteConfigRegister and SwitchModeWrite, and ReaderReset
                                        // and SwitchModeReset.
                                        switch (waitForConfirmation)
                                        {
                                            case RequestType.None:
                                                break;
                                            case RequestType.ChangeScanModeFlags:
                                                ParseChangeScanModeFlagsAnswer(line);
                                                break;
                                            case RequestType.UpdateScanMode:
                                                ParseUpdateScanModeAnswer(line);
                                                break;
                                            case RequestType.UpdateIsoMode:
                                                ParseUpdateIsoModeAnswer(line);
                                                break;
                                            case RequestType.IsoSelection:
                                                ParseIsoSelectionAnswer(line);
                                                break;
                                            case RequestType.UpdateAntennaCount:
                                                ParseUpdateAntennaCountAnswer(line);
                                                break;
                                            case RequestType.UpdateTagInformations:
                                                ParseUpdateTagInformationsAnswer(line);
                                                break;
                                            case RequestType.GetTagMemoryBunch:
                                                ParseGetTagMemoryBunchAnswer(line);
                                                break;
                                            case RequestType.GetTagMemoryBlock:
                                                ParseGetTagMemoryBlockAnswer(line);
                                                break;
                                            case RequestType.WriteTagMemoryBlock:
                                                ParseWriteTagMemoryBlockAnswer(line);
                                                break;
                                            case RequestType.InventoryScan:
                                                ParseInventoryScanAnswer(line);
                                                break;
                                            case RequestType.UpdateHfFieldStatus:
                                                ParseUpdateHfFieldStatusAnswer(line);
                                                break;
                                            case RequestType.ChangeHfFieldStatus:
                                                ParseChangeHfFieldStatusAnswer(line);
                                                break;
                                            case RequestType.PlaySound:
                                                ParsePlaySoundAnswer(line);
                                                break;
                                            case RequestType.UpdateReaderInformations:
                                                ParseUpdateReaderInformationsAnswer(line);
                                                break;
                                            case RequestType.SetHfPower:
                                                ParseSetHfPowerAnswer(line);
                                                break;
                                            case RequestType.ActivateAntenna:
                                                ParseActivateAntennaAnswer(line);
                                                break;
                                            case RequestType.Reflect:
                                                ParseReflectAnswer(line);
                                                break;
                                            case RequestType.ReadRegister:
                                                ParseReadRegisterAnswer(line);
                                                break;
                                            case RequestType.WriteRegister:
                                                ParseWriteRegisterAnswer(line);
                                                break;
                                            case RequestType.ReadConfigRegister:
                                                ParseReadConfigRegisterAnswer(line, false);
                                                break;
                                            case RequestType.WriteConfigRegister:
                                                ParseWriteConfigRegisterAnswer(line, false);
                                                break;
                                            case RequestType.ReaderReset:
                                                ParseReaderResetAnswer(line, false);
                                                break;
                                            case RequestType.SwitchModeRead:
                                                ParseReadConfigRegisterAnswer(line, true);
                                                break;
                                            case RequestType.SwitchModeWrite:
                                                ParseWriteConfigRegisterAnswer(line, true);
                                                break;
                                            case RequestType.SwitchModeReset:
                                                ParseReaderResetAnswer(line, true);
                                                break;
                                            case RequestType.GetLEDStateSingle:
                                                ParseGetLEDStateSingle(line);
                                                break;
                                            case RequestType.GetLEDStateMulti:
                                                ParseGetAllLEDStates(line);
                                                break;
                                            case RequestType.SetLEDState:
                                                ParseSetLEDState(line);
                                                break;
                                            case RequestType.ReadTagMemory:
                                                ParseReadTagMemory(line);
                                                break;
                                            case RequestType.WriteTagMemory:
                                                ParseWriteTagMemory(line);
                                                break;
                                            case RequestType.GetChallenge:
                                                ParseGetChallengeAnswer(line);
                                                break;
                                            case RequestType.ChangeBatteryChargeState:
                                                ParseChangeBatteryChargeStateAnswer(line);
                                                break;
                                            case RequestType.GetBatteryChargeState:
                                                ParseGetBatteryChargeStateAnswer(line);
                                                break;
                                            case RequestType.ChangeBatteryChargeCurrent:
                                                ParseChangeBatteryChargeCurrentAnswer(line);
                                                break;
                                            case RequestType.GetBatteryVoltage:
                                                ParseGetBatteryVoltageAnswer(line);
                                                break;
                                            case RequestType.GetBatteryCurrent:
                                                ParseGetBatteryCurrentAnswer(line);
                                                break;
                                            case RequestType.GetBatteryCapacity:
                                                ParseGetBatteryCapacityAnswer(line);
                                                break;
                                            case RequestType.GetBatteryTimeRemaining:
                                                ParseGetBatteryTimeRemainingAnswer(line);
                                                break;
                                            case RequestType.GetBatteryPercent:
                                                ParseGetBatteryPercentAnswer(line);
                                                break;
                                            case RequestType.TrfStandby:
                                                ParseTrfStandbyAnswer(line);
                                                break;
                                            case RequestType.TrfWakeUp:
                                                ParseTrfWakeUpAnswer(line);
                                                break;
                                            case RequestType.EMVcoTest:
                                                ParseEmvCoTestAnswer(line);
                                                break;
                                            case RequestType.SetSigningKey:
                                                ParseSetSigningKeyAnswer(line);
                                                break;
                                            case RequestType.SignTransponder:
                                                ParseSignTransponderAnswer(line);
                                                break;
                                            case RequestType.VerifyTransponder:
                                                ParseVerifyTransponderAnswer(line);
                                                break;
                                            case RequestType.LockTransponderBlock:
                                                ParseLockTransponderAnswer(line);
                                                break;
                                            case RequestType.GetTransponderLockState:
                                                ParseGetTransponderLockStateAnswer(line);
                                                break;
                                            case RequestType.FillLevelCalibration:
                                                ParseCalibrateSensorAnswer(line);
                                                break;
                                            case RequestType.GetFillLevel:
                                                ParseGetFillLevelAnswer(line);
                                                break;
                                            case RequestType.WriteNdef:
                                                ParseWriteNdefAnswer(line);
                                                break;
                                            case RequestType.Iso14443ATransceive:
                                                ParseTransceiveIso14443AAnswer(line);
                                                break;
                                            case RequestType.Iso14443ASelect:
                                                ParseSelectIso14443AAnswer(line);
                                                break;
                                            case RequestType.SetWriteTagToMemoryState:
                                                ParseSetWriteTagToMemoryStateAnswer(line);
                                                break;
                                            case RequestType.GetWriteTagToMemoryState:
                                                ParseGetWriteTagToMemoryStateAnswer(line);
                                                break;
                                            case RequestType.ReadTagFromMemory:
                                                ParseReadTagFromMemoryAnswer(line);
                                                break;
                                            case RequestType.ReadAllTagsFromMemory:
                                                ParseReadAllTagsFromMemoryAnswer(line);
                                                break;
                                            case RequestType.ClearReaderMemory:
                                                ParseClearReaderMemoryAnswer(line);
                                                break;
                                            case RequestType.GetReaderMemorySize:
                                                ParseGetReaderMemorySizeAnswer(line);
                                                break;
                                            case RequestType.SetWriteTagToMemoryMode:
                                                ParseSetWriteTagToMemoryModeAnswer(line);
                                                break;
                                            case RequestType.GetWriteTagToMemoryMode:
                                                ParseGetWriteTagToMemoryModeAnswer(line);
                                                break;
                                            case RequestType.SetWritePrepare:
                                                ParseSetWritePrepareAnswer(line);
                                                break;
                                            case RequestType.GetWritePrepare:
                                                ParseGetWritePrepareAnswer(line);
                                                break;
                                            case RequestType.ClearWritePrepare:
                                                ParseClearWritePrepareAnswer(line);
                                                break;
                                            case RequestType.WritePrepare:
                                                ParseWritePrepareAnswer(line);
                                                break;
                                            case RequestType.GetDeviceTime:
                                                ParseGetDeviceTimeAnswer(line);
                                                break;
                                            case RequestType.SetDeviceTime:
                                                ParseSetDeviceTimeAnswer(line);
                                                break;
                                            case RequestType.GetOptionFlag:
                                                ParseGetOptionFlagAnswer(line);
                                                break;
                                            case RequestType.SetOptionFlag:
                                                ParseSetOptionFlagAnswer(line);
                                                break;
                                            case RequestType.WriteDisplay:
                                                ParseWriteDisplayAnswer(line);
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                }
                catch
                {}
            }
        }

        /// <summary>
        /// Holds the last line of a reflect request that was not a Reply, OK or ERROR line.
        /// ParseReflectAnswer stores it and passes it to OnReflectFailed when ERROR arrives. The
        /// getter copies the value into a local under requestInfoLock and returns it after the lock
        /// is released.
        /// </summary>
        private string ReflectErrorMessage
        {
            get
            {
                string replyMessageRef;
                lock (requestInfoLock)
                {
                    replyMessageRef = reflectErrorMessage;
                }
                return replyMessageRef;
            }
            set
            {
                lock (requestInfoLock)
                {
                    reflectErrorMessage = value;
                }
            }
        }
       
        /// <summary>
        /// Holds the result gathered from the data lines of the pending request and is typed as
        /// object so each parser can store its own type. ParseReadTagMemory stores a string here
        /// and casts it back when OK arrives.
        /// </summary>
        private object RequestAnswer
        {
            get
            {
                object requestAnswerRef;
                lock (requestInfoLock)
                {
                    requestAnswerRef = requestAnswer;
                }
                return requestAnswerRef;
            }
            set
            {
                lock (requestInfoLock)
                {
                    requestAnswer = value;
                }
            }
        }

        // das ist die UID des Tags, den der Reader zurückgegeben hat
        private string RequestAssociatedUid
        {
            // Like the other request-info properties, the value is copied under requestInfoLock
            // and returned after the lock is released. ParseReadTagMemory ignores every line while
            // this is null.
            get
            {
                string uidRef;
                lock (requestInfoLock)
                {
                    uidRef = requestAssociatedUid;
                }
                return uidRef;
            }
            set
            {
                lock (requestInfoLock)
                {
                    requestAssociatedUid = value;
                }
            }
        }

        // das ist der Block, den der Reader zurückgegeben hat
        private int RequestAssociatedBlock
        {
            get
            {
                int blockRef;
                lock (requestInfoLock)
                {
                    blockRef = requestAssociatedBlock;
                }
                return blockRef;
            }
            set
            {
                lock (requestInfoLock)
                {
                    requestAssociatedBlock = value;
                }
            }
        }

        /// <summary>
        /// A "Reply: " line that ends in "(on try #n)" raises the success event, and any other text
        /// is kept as the pending error message. OK only ends the wait, while ERROR reports the
        /// kept message and then ends the wait. A Reply line without the try suffix raises nothing.
        /// </summary>
        private void ParseReflectAnswer(string answer)
        {
            if (answer.StartsWith("Reply: "))
            {
                Regex regex;
                Match match;

                // The $ ties the try counter to the end of the line, so a "(on try #n)" inside the
                // reflected text is not taken as the counter.
                regex = new Regex(@"\(on try \#\d+\)$");
                match = regex.Match(answer);
                // For example, "Reply: hello(on try #3)" has 23 characters and the match "(on try
                // #3)" has 11. The message is Substring(7, 23 - 7 - 11) = "hello", and the count
                // is the match's Substring(9, 11 - 10) = "3", converted to Int16. Counts with more
                // digits work the same way, because both lengths come from the actual match.
                if (match.Success)
                {
                    // Reply: original message(on try #n)
                    OnReflectSuccessful(new ReflectEventArgs(true, answer.Substring(7, answer.Length - 7 - match.Value.Length), Convert.ToInt16(match.Value.Substring(9, match.Value.Length - 10))));
                }
            }

            else if (answer.Equals("OK"))
            {
                // OK ends the wait without an event, because success is signalled only by the
                // Reply line that comes before it.
                waitForConfirmation = RequestType.None;
            }

            else if (answer.StartsWith("ERROR"))
            {
                // ReflectErrorMessage is not cleared here, so it keeps its value until the next
                // unmatched line replaces it.
                OnReflectFailed(new ReflectEventArgs(false, ReflectErrorMessage));
                waitForConfirmation = RequestType.None;
            }
            else
            {
                // Every line that is neither a reply nor a final status is kept as the error text,
                // and a later such line replaces an earlier one.
                ReflectErrorMessage = answer;
            }
        }

        /// <summary>
        /// OK ends the wait without an event, because the state itself is reported from the
        /// "+LED,n=s" line that arrives before it.
        /// </summary>
        private void ParseGetLEDStateSingle(string answer)
        {
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                OnGetLEDStateSingleFailed();
                waitForConfirmation = RequestType.None;
                return;
            }

            try
            {
                // For example, "+LED,2=1" has length 8, so Substring(5, 8 - 7) = "2" is the
                // antenna number and the last character "1" is the state (0, 1 or 2). If no digits
                // stand before '=', Convert.ToInt32 of an empty string throws, and the catch drops
                // the line without an event.
                Regex regexParse = new Regex(@"\+LED,[0-9]{0,3}=[012]");
                Match match = regexParse.Match(answer);
                if (match.Success)
                {
                    OnGetLEDStateSuccessful(new LEDStateSingleEventArgs(Convert.ToInt32(match.Value.Substring(5, match.Value.Length - 7)), Convert.ToInt16(match.Value.Substring(match.Value.Length - 1))));
                }
            }
            catch
            {}
        }

        private void ParseGetAllLEDStates(string answer)
        {
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                OnGetAllLEDStatesFailed();
                waitForConfirmation = RequestType.None;
                return;
            }

            try
            {
                // +LED=01111
                Regex regexParse = new Regex(@"\+LED=[012]+");
                Match match = regexParse.Match(answer);
                if (match.Success)
                {
                    // Substring(5) drops "+LED=", so the event receives only the state digits as
                    // one string, for example "2100" for "+LED=2100".
                    OnGetAllLEDStatesSuccessful(new LEDStatesEventArgs(match.Value.Substring(5)));
                }
            }
            catch
            {}
        }

        /// <summary>
        /// No data line is expected. OK reports success with the antenna and state stored for the
        /// request, and ERROR sends the same request again while SetLEDRetries is above zero.
        /// </summary>
        private void ParseSetLEDState(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnSetLEDStateSuccessful(new LEDStateSingleEventArgs(SetLEDAntenna, SetLEDState));
                waitForConfirmation = RequestType.None;
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                // For example, with SetLEDRetries at 2, the first ERROR lowers it to 1 and sends
                // again with 1, and the second lowers it to 0 and sends again with 0. A third
                // ERROR then raises the failure event. Because the decrement is a prefix one, the
                // field changes before the call receives the value.
                if (SetLEDRetries > 0)
                {
                    SetLEDStateSingle(SetLEDAntenna, SetLEDState, --SetLEDRetries);
                }
                else
                {
                    OnSetLEDStateFailed(new LEDStateSingleEventArgs(SetLEDAntenna, SetLEDState));
                }
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// The memory text from a "+DATA" line is collected into RequestAnswer. On OK it is copied
        /// into the matching tag of TagList and reported, and if RequestAnswer is null at that
        /// point the failure event is raised instead. While RequestAssociatedUid is null, every
        /// line is ignored, including OK and ERROR, and the wait is not ended here.
        /// </summary>
        private void ParseReadTagMemory(string answer)
        {
            if (RequestAssociatedUid == null)
            {
                return;
            }

            // The header allows an optional space and either ':' or '=', as in "+DATA 12:" or
            // "+DATA12=". Character 5 is either that space or the first digit, and it decides
            // where the length starts.
            parseForTagRegex = new Regex(@"\+DATA ?\d+[:=]");
            parseForTagMatch = parseForTagRegex.Match(answer);
            if (parseForTagMatch.Success)
            {
                string result = null;
                try
                {
                    int length;
                    // For "+DATA 12:" (9 characters), Substring(6, 9 - 7) gives "12", and for
                    // "+DATA12=" (8 characters), Substring(5, 8 - 6) gives "12". In both cases the
                    // slice ends just before the closing ':' or '='.
                    if (parseForTagMatch.Value[5] == ' ')
                    {
                        length = Convert.ToInt32(parseForTagMatch.Value.Substring(6, parseForTagMatch.Value.Length - 7));
                    }
                    else
                    {
                        length = Convert.ToInt32(parseForTagMatch.Value.Substring(5, parseForTagMatch.Value.Length - 6));
                    }
                    // The start is found by searching for the header text again and stepping past
                    // it, and the result keeps everything after the header.
                    int start = answer.IndexOf(parseForTagMatch.Value) + parseForTagMatch.Value.Length;
                    result = answer.Substring(start);
                    if (result.Length == length)
                    {
                        result = answer.Substring(start);
                    }
                }
                catch (Exception)
                {
                    // A length that does not fit an Int32 makes Convert throw. Storing null here
                    // then makes the OK that follows raise the failure event.
                    result = null;
                }

                RequestAnswer = result;
            }

            if (answer.Equals("OK"))
            {
                if (RequestAnswer != null)
                {
                    // aktualisiere TagMemory, falls Tag vorhanden
                    int blockSize = 4; // geschätzte Blockgröße, da nicht bekannt ist, welcher Tag vom Reader verarbeitet wurde, und daraus resultierend auch nicht die Blockgröße bekannt ist.

                    // TagList is searched under the tagList lock, and only the first tag whose Uid
                    // equals the request's UID is updated. If no tag matches, the list stays as it
                    // is, but the success event is still raised.
                    lock (tagList)
                    {
                        for (int i = 0; i < TagList.Count; i++)
                        {
                            if (TagList[i].Uid == RequestAssociatedUid)
                            {
                                TagList[i].SetTagMemory((string)RequestAnswer, blockSize);
                                break;
                            }
                        }
                    }

                    // The event carries the raw text together with RfidTag.ConvertToMemoryArray of
                    // it, split with the same block size of 4 that was given to the tag.
                    OnReadSelectedTagMemorySuccessful(new TagMemoryChangedEventArgs(requestAssociatedUid, (string)RequestAnswer, RfidTag.ConvertToMemoryArray((string)RequestAnswer, blockSize)));
                }
                else
                {
                    OnReadSelectedTagMemoryFailed(new StringEventArgs(RequestAssociatedUid));
                }
                waitForConfirmation = RequestType.None;
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                OnReadSelectedTagMemoryFailed(new StringEventArgs(RequestAssociatedUid));
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// Both outcomes pass CurrentRequest.Arguments on through an as cast, which yields null if
        /// the request carries a type other than MemoryContentArgs.
        /// </summary>
        private void ParseWriteTagMemory(string answer)
        {
            if (answer.Equals("OK"))
            {
                OnWriteSelectedTagMemorySuccessful(CurrentRequest.Arguments as MemoryContentArgs);
                waitForConfirmation = RequestType.None;
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                OnWriteSelectedTagMemoryFailed(CurrentRequest.Arguments as MemoryContentArgs);
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// Each OK or ERROR counts as one finished reply against ReadRegisterResponsesLeft, and the
        /// wait ends only when the count reaches exactly zero. For example, a count of 3 stays
        /// pending until the third status line arrives.
        /// </summary>
        private void ParseReadRegisterAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                if (--ReadRegisterResponsesLeft == 0)
                {
                    waitForConfirmation = RequestType.None;
                }
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                if (--ReadRegisterResponsesLeft == 0)
                {
                    waitForConfirmation = RequestType.None;
                }
                return;
            }

            try
            {
                // For example, "REG=0A VALUE=FF" gives register 0x0A (10) and value 0xFF (255),
                // each read as two hex digits. The value is stored in RegisterContent at the
                // register index before the success event is raised, and a line with REG but no
                // VALUE is dropped without an event.
                Regex regexParse = new Regex(@"REG=[0-9abcdefABCDEF]{2}");
                Match match = regexParse.Match(answer);
                if (match.Success)
                {
                    byte reg = Convert.ToByte(match.Value.Substring(4, 2), 16);
                    regexParse = new Regex(@"VALUE=[0-9abcdefABCDEF]{2}");
                    match = regexParse.Match(answer);
                    if (match.Success)
                    {
                        RegisterContent[reg] = Convert.ToByte(match.Value.Substring(6, 2), 16);
                        OnReadRegisterSuccessful(new ReadRegisterEventArgs(true, reg, RegisterContent[reg]));
                    }
                }
            }
            catch
            {}

        }

        /// <summary>
        /// This only ends the wait, and neither outcome raises an event here.
        /// </summary>
        private void ParseWriteRegisterAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                waitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// This works like the register read: each OK or ERROR lowers
        /// ReadConfigRegisterResponsesLeft, and the wait ends at zero. With switchMode set, a
        /// failed read also reports the mode switch as failed, and a successful read goes on to
        /// SwitchModeToHID.
        /// </summary>
        private void ParseReadConfigRegisterAnswer(string answer, bool switchMode)
        {
            if (answer.Equals("OK"))
            {
                if (--ReadConfigRegisterResponsesLeft == 0)
                {
                    waitForConfirmation = RequestType.None;
                }
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                if (--ReadConfigRegisterResponsesLeft == 0)
                {
                    waitForConfirmation = RequestType.None;
                }
                if (switchMode)
                {
                    OnSwitchModeFailed();
                }
                TriggerEventInGuiContext(readConfigRegisterFailedEvent);
                // The advanced failure event carries only the Identifier of CurrentRequest, so a
                // listener can match the failure to the request it sent.
                TriggerEventInContext(readConfigRegisterFailedAdvEvent, new ReadConfigRegisterEventArgs() { Identifier = CurrentRequest.Identifier });
                return;
            }

            try
            {
                // For example, in "+CONFIG 12:3F" the register number runs from index 8 up to the
                // ':' and is decimal, giving 12, while the two characters after ':' are hex,
                // giving 0x3F (63). A register number above 255 makes Convert.ToByte throw, and
                // the catch drops the line without events.
                Regex regexParse = new Regex(@"\+CONFIG \d+:[0-9abcdefABCDEF]{2}");
                Match match = regexParse.Match(answer);
                if (match.Success)
                {
                    byte reg = Convert.ToByte(match.Value.Substring(8, match.Value.IndexOf(':') - 8));
                    byte value = Convert.ToByte(match.Value.Substring(match.Value.IndexOf(':') + 1, 2), 16);

                    // The cached copy in ConfigRegisterContent is updated before the events fire,
                    // so handlers that read it see the new value.
                    ConfigRegisterContent[reg] = value;
                    TriggerEventInContext(readConfigRegisterSuccessfulEvent, new ReadRegisterEventArgs(true, reg, ConfigRegisterContent[reg]));
                    TriggerEventInContext(readConfigRegisterSuccessfulAdvEvent, new ReadConfigRegisterEventArgs() { Register = reg, Value = value, Identifier = CurrentRequest.Identifier });
                    
                    if (switchMode)
                    {
                        // SwitchModeToHID runs after both events, once for each +CONFIG line that
                        // parses.
                        SwitchModeToHID();
                    }
                }
            }
            catch
            {}
        }

        /// <summary>
        /// No data line is expected. OK and ERROR each end the wait and raise a GUI-context event
        /// plus a context event that carries CurrentRequest.Parameters[0] cast as
        /// WriteConfigRegisterEventArgs, which is null for any other type.
        /// </summary>
        private void ParseWriteConfigRegisterAnswer(string answer, bool switchMode)
        {
            if (answer.Equals("OK"))
            {
                waitForConfirmation = RequestType.None;
                if (switchMode)
                {
                    // In switch mode, the cached config register 0 gets bit 0x40 set before
                    // SwitchModeToHID is called, so code reading the cache sees that bit without
                    // reading the register again.
                    ConfigRegisterContent[0] |= 0x40;
                    SwitchModeToHID();
                }

                TriggerEventInGuiContext(writeConfigRegisterSuccessfulEvent);
                TriggerEventInContext(writeConfigRegisterSuccessfulAdvEvent, CurrentRequest.Parameters[0] as WriteConfigRegisterEventArgs);
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                waitForConfirmation = RequestType.None;
                if (switchMode)
                {
                    OnSwitchModeFailed();
                }
                TriggerEventInGuiContext(writeConfigRegisterFailedEvent);
                TriggerEventInContext(writeConfigRegisterFailedAdvEvent, CurrentRequest.Parameters[0] as WriteConfigRegisterEventArgs);
            }
        }

        /// <summary>
        /// With either outcome, the cached tag information, tag memory and progress are cleared,
        /// and the tag list is emptied after a TagRemoved event for each entry. OK adopts
        /// ScanModeFNew, while ERROR sets the mode to Unknown. The result event is raised as
        /// RequestType.ChangeScanMode, not ChangeScanModeFlags.
        /// </summary>
        private void ParseChangeScanModeFlagsAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                TagInformation = null;
                TagMemory = null;
                TagMemoryReadWriteProgress = null;
                ScanModeF = ScanModeFNew;
                foreach (RfidTag tag in TagList)
                {
                    // Each handler receives the object returned by Clone, not the list entry that
                    // is cleared right after the loop.
                    OnTagChanged(new TagChangedEventArgs(TagListAction.TagRemoved, tag.Clone() as RfidTag));
                }
                TagList.Clear();
                TriggerEvent(true, RequestType.ChangeScanMode);
                WaitForConfirmation = RequestType.None;
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                TagInformation = null;
                TagMemory = null;
                TagMemoryReadWriteProgress = null;
                ScanModeF = ScanModeFlags.Unknown;
                foreach (RfidTag tag in TagList)
                {
                    OnTagChanged(new TagChangedEventArgs(TagListAction.TagRemoved, tag.Clone() as RfidTag));
                }
                tagList.Clear();
                TriggerEvent(false, RequestType.ChangeScanMode);
                WaitForConfirmation = RequestType.None;
            }
        }

        /// <summary>
        /// The mode is reported by a "SCAN=" or "+SCAN=" line before OK. The success event is
        /// raised from that line, and OK only ends the wait.
        /// </summary>
        private void ParseUpdateScanModeAnswer(string answer)
        {
            if (answer.StartsWith("SCAN=") || answer.StartsWith("+SCAN="))
            {
                // Flags start as Enable, each known token is ORed in, and unknown tokens are
                // ignored. "OFF" resets the value to 0, which clears Enable and every flag before
                // it, but tokens after it still add to the result. For example, "+SCAN=AC,RSSI"
                // gives Enable|AC|Rssi, and "+SCAN=OFF" gives 0.
                ScanModeFlags flags = ScanModeFlags.Enable;
                // Everything after the first '=' is split at commas, and the Trim in the switch
                // lets "AC, ANT" parse the same as "AC,ANT".
                answer = answer.Substring(answer.IndexOf('=') + 1);
                string[] flagsStrings = answer.Split(',');
                foreach (string flag in flagsStrings)
                {
                    switch (flag.Trim())
                    {
                        case "OFF":
                            flags = 0;
                            break;
                        case "AC":
                            flags |= ScanModeFlags.AC;
                            break;
                        case "ANT":
                            flags |= ScanModeFlags.Ant;
                            break;
                        case "RSSI":
                            flags |= ScanModeFlags.Rssi;
                            break;
                        case "DATA":
                            flags |= ScanModeFlags.Data;
                            break;
                        case "SHORT":
                            flags |= ScanModeFlags.Short;
                            break;
                        case "TYPE":
                            flags |= ScanModeFlags.Type;
                            break;
                        case "TEMPERATURE":
                            flags |= ScanModeFlags.Temperature;
                            break;
                        case "BEEP":
                            flags |= ScanModeFlags.Beep;
                            break;
                        default:
                            break;
                    }
                }
                // ScanModeF is replaced rather than merged, so a flag missing from the report ends
                // up cleared.
                ScanModeF = flags;
                TriggerEvent(true, RequestType.UpdateScanMode);
                return;
            }

            if (answer.Equals("OK"))
            {
                WaitForConfirmation = RequestType.None;
                return;
            }

            if (answer.StartsWith("ERROR"))
            {
                TriggerEvent(false, RequestType.UpdateScanMode);
                WaitForConfirmation = RequestType.None;
            }
        }

        private void ParseUpdateIsoModeAnswer(string answer)
        {
            if (answer.Contains("ISOSEL="))
            {
                // ISOSEL=15,14A,14B
                bool[] newIsoModes = new bool[3] { false, false, false };
                {
                    // Index 0 stands for "15", 1 for "14A" and 2 for "14B". Each entry is set if
                    // its text appears anywhere in the line and stays false otherwise, so
                    // "ISOSEL=15,14B" gives { true, false, true }.
                    if (answer.Contains("15"))
                    {
                        newIsoModes[0] = true;
                    }
                    if (answer.Contains("14A"))
                    {
                        newIsoModes[1] = true;
                    }
                    if (answer.Contains("14B"))
                    {
                        newIsoModes[2] = true;
                    }
                }
                IsoModes = newIsoModes;
                // A reader that reports its ISO modes supports selecting them.
                IsoselectEnabled = true;
            }
            else if (answer.Equals("OK"))
            {
                // The success event waits for OK, which comes after IsoModes and IsoselectEnabled
                // were set from the ISOSEL line.
                TriggerEvent(true, RequestType.UpdateIsoMode);
                WaitForConfirmation = RequestType.None;
            }
            else if (answer.StartsWith("ERROR"))
            {
                TriggerEvent(false, RequestType.UpdateIsoMode);
                WaitForConfirmation = RequestType.None;
            }
        }

        private void ParseIsoSelectionAnswer(string answer)
        {
            // The selection held in NewIsoModes is copied into IsoModes only on OK, so after ERROR
            // the previous modes stay in place.
            if (answer.Equals("OK"))
            {
                IsoModes = NewIsoModes;
                TriggerEvent(true, RequestType.IsoSelection);
                WaitForConfirmation = RequestType.None;
            }
            else if (answer.StartsWith("ERROR"))
            {
                TriggerEvent(false, RequestType.IsoSelection);
                WaitForConfirmation = RequestType.None;
            }
        }

        private void ParseUpdateAntennaCountAnswer(string answer)
        {
            if (answer.Contains("+ANT="))
            {
                // +ANT=x/y where x is the number of currently active antennae and y is the maximum number of supported antennae
                Regex regex = new Regex(@"\d+/\d+");
                // For example, "+ANT=2/4" matches "2/4", and the number after '/' is taken, so
                // AntennaeCount becomes 4. Without a slash, "+ANT=4" falls through to the first
                // number, which is 4. The return skips the OK and ERROR checks.
                Match match = regex.Match(answer);
                if (match.Success)
                {
                    AntennaeCount = Convert.ToInt32(match.Value.Substring(match.Value.IndexOf('/') + 1));
                    TriggerEvent(true, RequestType.UpdateAntennaCount);
                    return;
                }

                regex = new Regex(@"\d+");
                match = regex.Match(answer);
                if (match.Success)
                {
                    AntennaeCount = Convert.ToInt32(match.Value);
                    TriggerEvent(true, RequestType.UpdateAntennaCount);
                }
            }

            // These checks are not else-branches, so every line is tested against all three forms,
            // and an +ANT line without digits leads to no action.
            if (answer.Equals("OK"))
            {
                WaitForConfirmation = RequestType.None;
            }

            if (answer.StartsWith("ERROR"))
            {
                TriggerEvent(false, RequestType.UpdateAntennaCount);
                WaitForConfirmation = RequestType.None;
            }
        }

        private void ParseUpdateTagInformationsAnswer(string answer)
        {
            // All six keys must appear somewhere in the line before any field is parsed. The
            // checks are plain substring tests, and the regexes below then extract each value,
            // with any miss clearing success.
            if (answer.Contains("+UID=") && answer.Contains("BC") && answer.Contains("BS") && answer.Contains("DSFID") && answer.Contains("AFI") && answer.Contains("IC"))
            {
                // Beispiel: +UID=E00401500A045B00,BC=4,BS=4,DSFID=0,AFI=0,IC=0,"+SCAN",133
                string dataStorageFormatIdentifier = null;
                string applicationFieldIdentifier = null;
                string manufacturerData = null;
                string uid = null;
                Int16 blockCount = 0;
                Int16 blockSize = 0;
                bool success = true;

                // The UID must be 16 uppercase hex digits after "+UID=". A lowercase or shorter
                // UID makes the whole line unsuccessful, so nothing is stored and no event is
                // raised.
                Regex regex = new Regex(@"\+UID=[0-9ABCDEF]{16}");
                Match match = regex.Match(answer);
                if (match.Success)
                {
                    uid = match.Value.Substring(5);
                }
                else
                {
                    success = false;
                }

                regex = new Regex(@"BC=[0-9]+");
                match = regex.Match(answer);
                if (match.Success)
                {
                    // Block count and size go through Convert.ToInt16, so a value above 32767
                    // throws. The exception leaves this method and is swallowed by the handler's
                    // outer catch.
                    blockCount = Convert.ToInt16(match.Value.Substring(3));
                }
                else
                {
                    success = false;
                }
                regex = new Regex(@"BS=[0-9]+");
                match = regex.Match(answer);
                if (match.Success)
                {
                    blockSize = Convert.ToInt16(match.Value.Substring(3));
                }
                else
                {
                    success = false;
                }
                regex = new Regex(@"DSFID=[0-9]+");
                match = regex.Match(answer);
                if (match.Success)
                {
                    // DSFID, AFI and IC are kept as strings of decimal digits, so the change test
                    // below compares them as text, and "0" and "00" count as different.
                    dataStorageFormatIdentifier = match.Value.Substring(6);
                }
                else
                {
                    success = false;
                }
                regex = new Regex(@"AFI=[0-9]+");
                match = regex.Match(answer);
                if (match.Success)
                {
                    applicationFieldIdentifier = match.Value.Substring(4);
                }
                else
                {
                    success = false;
                }
                regex = new Regex(@"IC=[0-9]+");
                match = regex.Match(answer);
                if (match.Success)
                {
                    manufacturerData = match.Value.Substring(3);
                }
                else
                {
                    success = false;
                }

                if (success)
                {
                    lock (tagInformationLock)
                    {
                        // TagInformation is rebuilt only when one of the six fields differs from
                        // the cached one. An identical report keeps the existing TagMemory and
                        // TagMemoryReadWriteProgress, along with whatever they already hold.
                        if (TagInformation == null || TagInformation.Uid != uid ||
                            TagInformation.BlockCount != blockCount || TagInformation.BlockSize != blockSize ||
                            TagInformation.ApplicationFieldIdentifier != applicationFieldIdentifier ||
                            TagInformation.DataStorageFormatIdentifier != dataStorageFormatIdentifier ||
                            TagInformation.ManufacturerData != manufacturerData)
                        {
                            // TagInformation needs to be reloaded
                            TagInformation = new TagSystemInformation();
                            TagInformation.Uid = uid;
                            TagInformation.BlockCount = blockCount;
                            TagInformation.BlockSize = blockSize;
                            TagInformation.ApplicationFieldIdentifier = applicationFieldIdentifier;
                            TagInformation.DataStorageFormatIdentifier = dataStorageFormatIdentifier;
                            TagInformation.ManufacturerData = manufacturerData;
                            // For example, BC=28 and BS=4 give a 28 by 4 byte TagMemory and 28
                            // progress entries, each starting at -1. A count or size of zero
                            // leaves both null.
                            if (TagInformation.BlockCount > 0 && TagInformation.BlockSize > 0)
                            {
                                TagMemory = new byte[TagInformation.BlockCount, TagInformation.BlockSize];
                                TagMemoryReadWriteProgress = new short[tagInformation.BlockCount];
                                for (int i = 0; i < TagMemoryReadWriteProgress.Length; i++)
                                {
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
                    // The success event fires for every complete report, whether or not the
                    // information changed.
                    TriggerEvent(true, RequestType.UpdateTagInformations);
                }
            }

            if (answer.Equals("OK"))
            {
                WaitForConfirmation = RequestType.None;
            }

            if (answer.StartsWith("ERROR"))
            {
                // ERROR clears the cached information, memory and progress before the failure
                // event is raised, so handlers find all three null.
                TagInformation = null;
                TagMemory = null;
                TagMemoryReadWriteProgress = null;
                TriggerEvent(false, RequestType.UpdateTagInformations);
                WaitForConfirmation = RequestType.None;
            }
        }

        #endregion
    }
}
