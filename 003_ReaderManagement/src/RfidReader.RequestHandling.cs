/*
 * Runs a worker loop that drains two request queues, normal ones before low-priority ones, and
 * turns each request into an AT command written to the reader's serial port. After sending, the
 * loop polls WaitForConfirmation until a response handler changes it, or until a poll budget runs
 * out and FailRequest raises failure events. Block-wise tag memory reads and writes take the same
 * requestLock as the loop, so they never interleave with queued commands. Each block is sent as
 * its own command and polled with its own shorter timeout. Shared state is guarded by
 * waitForConfirmationLock, tagMemoryLock, currentMemoryBlockLock and requestInfoLock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using FTD2XX_NET;
using System.ServiceModel;
using System.Security.AccessControl;
using System;

namespace ReaderManagement
{
    #region Helper Class et al
    public partial class RfidReader
    {
        #region Events
        #region BackEnd
        /// <summary>
        /// Convenience overload that raises the event with no request parameters attached.
        /// </summary>
        public void TriggerEvent(bool success, RequestType requestType)
        {
            TriggerEvent(success, requestType, null);
        }
        #endregion
        #endregion

        #region Request Handling
        /// <summary>
        /// Thread body: runs while IsAlive and handles one request per pass. A request that fails a
        /// state check is dropped by `continue`, mostly without any event.
        /// </summary>
        public void SendRequestToReader(object obj)
        {
            while (IsAlive)
            {
                // Blocks until the handle is signalled. The handle is reset below once both queues
                // are empty, so code that enqueues has to set it again to wake this loop.
                waitHandle.WaitOne();
                Request request = null;

                // Only the head of the normal queue is taken while it has entries, so low-priority
                // requests run only when the normal queue is empty.
                lock (requestQueueLock)
                {
                    if (requestQueue.Count != 0)
                    {
                        request = requestQueue.First();
                        requestQueue.RemoveFirst();
                    }
                    else if (lowPriorityRequestQueue.Count != 0)
                    {
                        request = lowPriorityRequestQueue.First();
                        lowPriorityRequestQueue.RemoveFirst();
                    }
                    else
                    {
                        waitHandle.Reset();
                    }
                }

                // Reached after an empty pass that reset the handle; the next WaitOne then blocks.
                if (request == null)
                {
                    continue;
                }

                // Held for the whole send-and-wait cycle, so a block-wise memory transfer and a
                // queued command never use the port at the same time.
                lock (requestLock)
                {
                    // While an update runs, requests are discarded rather than put back in the
                    // queue.
                    if (UpdateInProgress)
                    {
                        continue;
                    }

                    // While a scan mode is active, tag-information and inventory requests are
                    // dropped. With scanning off, an inventory first clears the held tags.
                    if (ScanModeStatus != 0)
                    {
                        if (request.Type == RequestType.UpdateTagInformations || request.Type == RequestType.InventoryScan)
                        {
                            continue;
                        }
                    }
                    else if (request.Type == RequestType.InventoryScan)
                    {
                        HoldTagModeRemoveAllTags();
                    }

                    // Reports the failure under UpdateIsoMode, not under IsoSelection, when the
                    // reader does not support ISO selection.
                    if (request.Type == RequestType.IsoSelection && !IsoselectEnabled)
                    {
                        TriggerEvent(false, RequestType.UpdateIsoMode);
                        continue;
                    }

                    // A reset only makes sense when the current flags are known and scanning is
                    // enabled; otherwise it is silently skipped.
                    if (request.Type == RequestType.ResetScanMode)
                    {
                        if ((ScanModeF & ScanModeFlags.Unknown) == ScanModeFlags.Unknown || (ScanModeF & ScanModeFlags.Enable) != ScanModeFlags.Enable)
                        {
                            continue;
                        }
                    }

                    // The EMVCo test needs the opposite: flags known and scanning disabled.
                    if (request.Type == RequestType.EMVcoTest)
                    {
                        if ((ScanModeF & ScanModeFlags.Unknown) == ScanModeFlags.Unknown || (ScanModeF & ScanModeFlags.Enable) == ScanModeFlags.Enable)
                        {
                            continue;
                        }
                        emvCoTestMessage = "";
                        string testCommand = request.ToSend.ToString();
                        // Sets the test state from the command prefix: 0 for a select (which also
                        // raises the started event), 2 for a deselect, 1 for anything else.
                        if (testCommand.StartsWith("AT+Select"))
                        {
                            OnEmvCoTestStarted();
                            emvCoTestState = 0;
                        }
                        else if (testCommand.StartsWith("AT+Deselect"))
                        {
                            emvCoTestState = 2;
                        }
                        else
                        {
                            emvCoTestState = 1;
                        }
                    }

                    try
                    {
                        // Clears the answer slots so results from an earlier request are not left
                        // in them while this one is pending.
                        RequestAnswer = null;
                        RequestAssociatedUid = null;
                        RequestBlocksToLock = null;

                        // Sets both fields under the lock that response handlers and the wait loop
                        // use, so a handler never sees the new type with the old request.
                        lock (waitForConfirmationLock)
                        {
                            WaitForConfirmation = request.Type;
                            CurrentRequest = request;
                        }
                        // The type the wait loop below waits on; a numeric scan mode waits for
                        // the flags confirmation.
                        RequestType awaitedType = request.Type;

                        switch (request.Type)
                        {
                            case RequestType.IsoSelection:
                                NewIsoModes = (bool[])request.ToSend;
                                // Builds a comma-separated list from the three flags. For example,
                                // {true, false, true} gives "15,14B" and the command
                                // "AT+ISOSEL=15,14B\r\n"; all false gives an empty list.
                                string isoModes = NewIsoModes[0] ? "15" : "";
                                isoModes += NewIsoModes[1] ? (isoModes.Length == 0 ? "14A" : ",14A") : "";
                                isoModes += NewIsoModes[2] ? (isoModes.Length == 0 ? "14B" : ",14B") : "";
                                MySerialPort.Write("AT+ISOSEL=" + isoModes + "\r\n");
                                break;

                            case RequestType.ChangeScanMode:
                                short scanMode = (short)request.ToSend;
                                // The target flags are stored even if the HF field check below
                                // drops the request.
                                ScanModeFNew = ConvertScanModeToFlags(scanMode);
                                // With the HF field off (status zero or below), no scan command is
                                // sent.
                                if (HfFieldStatus <= 0)
                                {
                                    continue;
                                }
                                // The reader confirms a numeric scan mode as a flags change, so
                                // both the shared field and the local awaited type switch to
                                // ChangeScanModeFlags. Otherwise the wait loop would end at once.
                                WaitForConfirmation = awaitedType = RequestType.ChangeScanModeFlags;
                                MySerialPort.Write("AT+SCAN" + scanMode + "\r\n");
                                break;

                            case RequestType.ChangeScanModeFlags:
                                ScanModeFNew = (ScanModeFlags)request.ToSend;
                                if (HfFieldStatus <= 0)
                                {
                                    continue;
                                }
                                string scanCommand;
                                // Without the Enable bit, scanning is turned off regardless of the
                                // other flags.
                                if ((ScanModeFNew & ScanModeFlags.Enable) != ScanModeFlags.Enable)
                                {
                                    scanCommand = "AT+SCAN=OFF\r\n";
                                }
                                else
                                {
                                    // Each set flag appends its keyword, with a comma only when
                                    // the last character is not '='. For example, Enable|Ant|Rssi
                                    // gives "AT+SCAN=ANT,RSSI\r\n"; Enable alone gives
                                    // "AT+SCAN=\r\n".
                                    scanCommand = "AT+SCAN=";
                                    if ((ScanModeFNew & ScanModeFlags.AC) == ScanModeFlags.AC)
                                    {
                                        scanCommand += "AC";
                                    }
                                    if ((ScanModeFNew & ScanModeFlags.Ant) == ScanModeFlags.Ant)
                                    {
                                        scanCommand += scanCommand[scanCommand.Length - 1] == '=' ? "ANT" : ",ANT";
                                    }
                                    if ((ScanModeFNew & ScanModeFlags.Rssi) == ScanModeFlags.Rssi)
                                    {
                                        scanCommand += scanCommand[scanCommand.Length - 1] == '=' ? "RSSI" : ",RSSI";
                                    }
                                    if ((ScanModeFNew & ScanModeFlags.Data) == ScanModeFlags.Data)
                                    {
                                        scanCommand += scanCommand[scanCommand.Length - 1] == '=' ? "DATA" : ",DATA";
                                    }
                                    if ((ScanModeFNew & ScanModeFlags.Short) == ScanModeFlags.Short)
                                    {
                                        scanCommand += scanCommand[scanCommand.Length - 1] == '=' ? "SHORT" : ",SHORT";
                                    }
                                    if ((ScanModeFNew & ScanModeFlags.Type) == ScanModeFlags.Type)
                                    {
                                        scanCommand += scanCommand[scanCommand.Length - 1] == '=' ? "TYPE" : ",TYPE";
                                    }
                                    if ((ScanModeFNew & ScanModeFlags.Multi) == ScanModeFlags.Multi)
                                    {
                                        scanCommand += scanCommand[scanCommand.Length - 1] == '=' ? "MULTI" : ",MULTI";
                                    }
                                    if ((scanModeFNew & ScanModeFlags.Temperature) == ScanModeFlags.Temperature)
                                    {
                                        scanCommand += scanCommand[scanCommand.Length - 1] == '=' ? "TEMPERATURE" : ",TEMPERATURE";
                                    }
                                    scanCommand += "\r\n";
                                }
                                MySerialPort.Write(scanCommand);
                                break;

                            case RequestType.ResetScanMode:
                                // Re-applies the current flags through ChangeScanModeByEnum.
                                // Clearing the wait field afterwards makes the wait loop below end
                                // on its first check, because it no longer equals ResetScanMode.
                                ChangeScanModeByEnum(ScanModeF);
                                waitForConfirmation = RequestType.None;
                                break;

                            case RequestType.ChangeHfFieldStatus:
                                // The requested value is kept for the response handler. For
                                // example, 1 sends "AT+RF1\r\n".
                                newHfFieldStatusToSet = (short)request.ToSend;
                                MySerialPort.Write("AT+RF" + newHfFieldStatusToSet + "\r\n");
                                break;

                            case RequestType.GetTagMemoryBunch:
                                // Without valid tag geometry there is nothing to read, so the
                                // request is dropped.
                                if (TagInformation == null || TagInformation.BlockCount <= 0 || TagInformation.BlockSize <= 0)
                                {
                                    continue;
                                }
                                // Reads every block starting at block 0. For example, a tag with 8
                                // blocks sends "AT+R0,8\r\n".
                                MySerialPort.Write("AT+R0," + TagInformation.BlockCount + "\r\n");
                                break;

                            case RequestType.Reflect:
                                // Cleared before sending so a later error message belongs to this
                                // command.
                                ReflectErrorMessage = "";
                                MySerialPort.Write(request.ToSend.ToString());
                                break;

                            case RequestType.ReadRegister:
                                // Key is the number of responses expected, and Value is the raw
                                // command string.
                                KeyValuePair<int, string> registerRequest = (KeyValuePair<int, string>)request.ToSend;
                                ReadRegisterResponsesLeft = registerRequest.Key;
                                MySerialPort.Write(registerRequest.Value);
                                break;

                            case RequestType.ReadConfigRegister:
                                KeyValuePair<int, string> configRegisterRequest = (KeyValuePair<int, string>)request.ToSend;
                                ReadConfigRegisterResponsesLeft = configRegisterRequest.Key;
                                MySerialPort.Write(configRegisterRequest.Value);
                                break;

                            case RequestType.SwitchMode:
                                // A zero byte 0 of the config register leads to a read of that
                                // register first. If bit 0x40 is already set the reader is reset
                                // with ATZ1000; otherwise byte 0 is written back with bit 0x40
                                // added. Because WaitForConfirmation is set to a different type
                                // than awaitedType, the wait loop ends on its first check.
                                if (ConfigRegisterContent[0] != 0)
                                {
                                    if ((ConfigRegisterContent[0] & 64) == 64)
                                    {
                                        WaitForConfirmation = RequestType.SwitchModeReset;
                                        mySerialPort.Write("ATZ1000\r\n");
                                    }
                                    else
                                    {
                                        WaitForConfirmation = RequestType.SwitchModeWrite;
                                        // For example, 0x05 becomes 0x45 and is sent as
                                        // "AT+Config,0=45,iamreallysure\r".
                                        MySerialPort.Write("AT+Config,0=" + (ConfigRegisterContent[0] | 64).ToString("X2") + ",iamreallysure\r");
                                    }
                                }
                                else
                                {
                                    WaitForConfirmation = RequestType.SwitchModeRead;
                                    // One response is expected from the single-register read.
                                    ReadConfigRegisterResponsesLeft = 1;
                                    MySerialPort.Write("AT+Config,00?\r");
                                }
                                break;

                            case RequestType.SetLEDState:
                                // Antenna, state and retry count are stored so the response
                                // handler can match the confirmation and retry.
                                GetSetLEDStateArgs ledArgs = (GetSetLEDStateArgs)request.ToSend;
                                SetLEDAntenna = ledArgs.Antenna;
                                SetLEDState = ledArgs.State;
                                SetLEDRetries = ledArgs.Retries;
                                MySerialPort.Write("AT+LED," + SetLEDAntenna + "=" + SetLEDState + "\r\n");
                                break;

                            case RequestType.ReadTagMemory:
                                // Payload is {uid, command}. The uid ties the answer to the tag it
                                // was meant for.
                                RequestAssociatedUid = ((string[])request.ToSend)[0];
                                MySerialPort.Write(((string[])request.ToSend)[1]);
                                break;

                            case RequestType.WriteTagMemory:
                                // A string[] payload holds a ready text command at index 1.
                                // Otherwise the payload is an object[] whose index 1 is a text
                                // header and index 2 the raw data bytes; element 0 is not read
                                // here.
                                if (request.ToSend is string[])
                                {
                                    MySerialPort.Write(((string[])request.ToSend)[1]);
                                }
                                else
                                {
                                    string header = ((object[])request.ToSend)[1].ToString();
                                    byte[] data = (byte[])((object[])request.ToSend)[2];
                                    byte[] send = new byte[header.Length + data.Length];

                                    // Convert.ToByte(char) throws for characters above 255; such a
                                    // byte is left as 0 and the rest of the header is still
                                    // copied.
                                    for (int i = 0; i < header.Length; i++)
                                    {
                                        try
                                        {
                                            send[i] = System.Convert.ToByte(header[i]);
                                        }
                                        catch (Exception) { }
                                    }

                                    // The raw data follows the header directly, so the whole
                                    // command goes out in one write.
                                    for (int i = 0; i < data.Length; i++)
                                    {
                                        send[header.Length + i] = data[i];
                                    }

                                    MySerialPort.Write(send, 0, send.Length);
                                }
                                break;

                            case RequestType.LockTransponderBlock:
                                // Payload is {uid, block number as text, command}. Convert.ToInt32
                                // throws on a non-numeric block, which lands in the catch below.
                                RequestAssociatedUid = ((string[])request.ToSend)[0];
                                RequestAssociatedBlock = System.Convert.ToInt32(((string[])request.ToSend)[1]);
                                MySerialPort.Write(((string[])request.ToSend)[2]);
                                break;

                            case RequestType.GetTransponderLockState:
                                RequestAssociatedUid = ((string[])request.ToSend)[0];
                                MySerialPort.Write(((string[])request.ToSend)[1]);
                                break;

                            case RequestType.FillLevelCalibration:
                                // Payload is {command, calibration}; the calibration is kept for
                                // the response handler.
                                requestedCalibration = (SensorCalibration)((object[])request.ToSend)[1];
                                MySerialPort.Write((string)((object[])request.ToSend)[0]);
                                break;

                            case RequestType.WriteNdef:
                                RequestAssociatedUid = ((string[])request.ToSend)[0];
                                MySerialPort.Write(((string[])request.ToSend)[1]);
                                break;

                            default:
                                // Any other type sends its payload's ToString as the command.
                                MySerialPort.Write(request.ToSend.ToString());
                                break;
                        }

                        // Poll budget: each pass sleeps at least 1 ms, so the timeout is at least
                        // about ten seconds.
                        int timeoutCounter = 10000;
                        while (true)
                        {
                            lock (waitForConfirmationLock)
                            {
                                // The wait ends as soon as another thread changes
                                // WaitForConfirmation away from the awaited type, which is how
                                // a response handler signals that the reader confirmed or
                                // answered.
                                if (WaitForConfirmation != awaitedType)
                                {
                                    break;
                                }
                                timeoutCounter--;
                                if (timeoutCounter == 0)
                                {
                                    // On timeout, passes the register responses still outstanding,
                                    // so a partly answered read fails only the missing ones.
                                    FailRequest(request, ReadConfigRegisterResponsesLeft);
                                    break;
                                }
                            }
                            Thread.Sleep(1);
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception from building or writing the command fails the request. A
                        // config-register read then reports every expected response as failed, and
                        // other types report one.
                        lock (waitForConfirmationLock)
                        {
                            int responsesLeft = request.Type == RequestType.ReadConfigRegister
                                ? ((KeyValuePair<int, string>)request.ToSend).Key
                                : 1;
                            FailRequest(request, responsesLeft);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cleans up state a failed request leaves behind, raises failure events and releases any
        /// waiter by setting WaitForConfirmation to None.
        /// </summary>
        private void FailRequest(Request request, int responsesLeft)
        {
            switch (request.Type)
            {
                // A failed information update discards tag data, so later memory operations see no
                // tag information and return early.
                case RequestType.UpdateTagInformations:
                    TagInformation = null;
                    TagMemory = null;
                    TagMemoryReadWriteProgress = null;
                    break;

                case RequestType.GetTagMemoryBunch:
                    // A failed bulk read zeroes every byte and every progress entry under
                    // tagMemoryLock, so readers of GetTagMemory never see a half-cleared array.
                    lock (tagMemoryLock)
                    {
                        for (int block = 0; block < TagMemory.GetLength(0); block++)
                        {
                            for (int i = 0; i < TagMemory.GetLength(1); i++)
                            {
                                TagMemory[block, i] = 0;
                            }
                        }
                        for (int i = 0; i < TagMemoryReadWriteProgress.Length; i++)
                        {
                            TagMemoryReadWriteProgress[i] = 0;
                        }
                    }
                    break;
            }

            if (request.Type == RequestType.ReadConfigRegister)
            {
                // Raises one failure per outstanding response, but at least one. For example, 3
                // left raises three events, and 0 still raises one.
                for (int i = 0; i < Math.Max(1, responsesLeft); i++)
                {
                    TriggerEvent(false, request.Type, request.Parameters);
                }
            }
            else
            {
                TriggerEvent(false, request.Type, request.Parameters);
            }
            WaitForConfirmation = RequestType.None;
        }
        #endregion

        #region Tag Memory Stuff
        #region Reading
        /// <summary>
        /// Returns a copy taken under tagMemoryLock. For byte elements the clone holds its own
        /// values, so callers can keep it while the reader thread writes new data.
        /// </summary>
        public byte[,] GetTagMemory()
        {
            byte[,] cloneArray;
            lock (tagMemoryLock)
            {
                cloneArray = (byte[,])TagMemory.Clone();
            }
            return cloneArray;
        }

        /// <summary>
        /// Index of the block being transferred. The read and write loops read and advance it
        /// through this locked property, and the private setter keeps outside callers from changing
        /// it.
        /// </summary>
        public int CurrentMemoryBlock
        {
            get
            {
                int currentBlock;
                lock (currentMemoryBlockLock)
                {
                    currentBlock = currentMemoryBlock;
                }
                return currentBlock;
            }
            private set
            {
                lock (currentMemoryBlockLock)
                {
                    currentMemoryBlock = value;
                }
            }
        }

        /// <summary>
        /// Reads the tag block by block, with up to two attempts per block. Each block marks
        /// failure via ClearCurrentMemoryBlock, and the read-failed or read-successful event is
        /// raised at the end.
        /// </summary>
        private void ReadTagMemoryHelper()
        {
            lock (requestLock)
            {
                // Skipped while an update or scan mode is active, and when the tag's block count
                // or size is not positive.
                if (UpdateInProgress || ScanModeStatus != 0)
                {
                    return;
                }

                if (TagInformation == null || TagInformation.BlockCount <= 0 || TagInformation.BlockSize <= 0)
                {
                    return;
                }

                // Starts true and is cleared if any block fails, so one bad block makes the whole
                // read report failure.
                readTotalTagMemorySuccess = true;

                // Every block's progress is set to -1 before the loop starts; a failed block is
                // set to 0 below.
                for(int i = 0; i < TagMemoryReadWriteProgress.Length; i++)
                {
                    TagMemoryReadWriteProgress[i] = -1;
                }
                OnTagMemoryReadWriteProgressReset();

                CurrentMemoryBlock = 0;
                while (CurrentMemoryBlock < TagInformation.BlockCount)
                {
                    int retries = 2;
                    // Nothing in this method sets the flag to true, so a block counts as read only
                    // when other code sets it during the wait.
                    readTagMemoryBlockSuccess = false;
                    while (!readTagMemoryBlockSuccess && retries > 0)
                    {
                        try
                        {
                            retries--;
                            waitForConfirmation = RequestType.GetTagMemoryBlock;
                            // For example, block 5 sends "AT+R5\r\n".
                            MySerialPort.Write("AT+R" + CurrentMemoryBlock.ToString() + "\r\n");
                            // Per-block budget of 2000 polls, each sleeping at least 1 ms.
                            int timeoutCounter = 2000;
                            while (true)
                            {
                                lock (waitForConfirmationLock)
                                {
                                    if (WaitForConfirmation != RequestType.GetTagMemoryBlock)
                                    {
                                        break;
                                    }
                                    timeoutCounter--;
                                    if (timeoutCounter == 0)
                                    {
                                        // On timeout the block is zeroed and the wait released;
                                        // the retry loop may then try once more.
                                        ClearCurrentMemoryBlock();
                                        break;
                                    }
                                }
                                Thread.Sleep(1);
                            }
                        }
                        catch (Exception)
                        {
                            lock (waitForConfirmationLock)
                            {
                                ClearCurrentMemoryBlock();
                            }
                        }
                    }
                    if (!readTagMemoryBlockSuccess)
                    {
                        readTotalTagMemorySuccess = false;
                    }
                    // Moves on after success or after both attempts fail, so a failed block does
                    // not stop the rest of the tag being read.
                    CurrentMemoryBlock++;
                }
                if (!readTotalTagMemorySuccess)
                {
                    OnReadTagMemoryFailed();
                }
                else
                {
                    OnReadTagMemorySuccessful();
                }
            }
        }

        /// <summary>
        /// Zeroes the current block's bytes and progress, raises the progress event, and releases
        /// the wait so the polling loop ends.
        /// </summary>
        private void ClearCurrentMemoryBlock()
        {
            lock (tagMemoryLock)
            {
                for (int i = 0; i < TagMemory.GetLength(1); i++)
                {
                    TagMemory[CurrentMemoryBlock, i] = 0;
                }
            }
            TagMemoryReadWriteProgress[CurrentMemoryBlock] = 0;
            OnReadTagMemoryProgressChanged();
            WaitForConfirmation = RequestType.None;
        }
        #endregion
        #region Writing
        /// <summary>
        /// Block-lock flags for the current write. Reads and writes go through requestInfoLock so
        /// the response handler sees a whole array reference.
        /// </summary>
        private bool[] RequestBlocksToLock
        {
            get
            {
                bool[] blocksToLock;
                lock (requestInfoLock)
                {
                    blocksToLock = requestBlocksToLock;
                }
                return blocksToLock;
            }
            set
            {
                lock (requestInfoLock)
                {
                    requestBlocksToLock = value;
                }
            }
        }
        /// <summary>
        /// Writes a full memory image block by block, with one attempt per block. The tag memory
        /// array must match the tag's block count and size, or nothing is sent. Expects a
        /// TagMemoryToWrite, since each field is read through an `as` cast.
        /// </summary>
        public void WriteTagMemoryHelper(object obj)
        {
            byte[,] newTagMemory = (obj as TagMemoryToWrite).NewTagMemory;
            bool requestFlag = (obj as TagMemoryToWrite).RequestFlag;

            lock (requestLock)
            {
                if (UpdateInProgress || ScanModeStatus != 0)
                {
                    return;
                }

                if (TagInformation == null || TagInformation.BlockCount <= 0 || TagInformation.BlockCount != TagMemory.GetLength(0) || TagInformation.BlockSize <= 0 || TagInformation.BlockSize != TagMemory.GetLength(1))
                {
                    return;
                }
                // Stored before the loop so the response handler can check the uid and which
                // blocks to lock.
                RequestBlocksToLock = (obj as TagMemoryToWrite).BlocksToLock;
                RequestAssociatedUid = (obj as TagMemoryToWrite).uniqueIdentifier;

                writeTotalTagMemorySuccess = true;

                for (int i = 0; i < TagMemoryReadWriteProgress.Length; i++)
                {
                    TagMemoryReadWriteProgress[i] = -1;
                }
                OnTagMemoryReadWriteProgressReset();

                CurrentMemoryBlock = 0;
                while (CurrentMemoryBlock < TagInformation.BlockCount)
                {
                    int retries = 1;
                    writeTagMemoryBlockSuccess = false;
                    while (!writeTagMemoryBlockSuccess && retries > 0)
                    {
                        try
                        {
                            retries--;
                            waitForConfirmation = RequestType.WriteTagMemoryBlock;
                            // The flag picks upper- or lower-case W. For example, block 3 with
                            // 4-byte blocks and the flag set gives "AT+W3,4\r" (8 bytes), followed
                            // by 4 data bytes, so 12 bytes in all.
                            string dataToSend = "AT+" + (requestFlag ? "W" : "w") + CurrentMemoryBlock + "," + TagInformation.BlockSize + System.Convert.ToChar(13);
                            byte[] send = new byte[dataToSend.Length + tagInformation.BlockSize];

                            for (int i = 0; i < dataToSend.Length; i++)
                            {
                                try
                                {
                                    send[i] = System.Convert.ToByte(dataToSend[i]);
                                }
                                catch (Exception) { }
                            }

                            // Copies this block's row of the new image right after the header.
                            for (int i = 0; i < TagInformation.BlockSize; i++)
                            {
                                send[dataToSend.Length + i] = newTagMemory[CurrentMemoryBlock, i];
                            }

                            MySerialPort.Write(send, 0, send.Length);
                            // Same 2000-poll budget as the read. On timeout the block is marked 0
                            // and the wait released; with a single attempt, that block fails.
                            int timeoutCounter = 2000;
                            while (true)
                            {
                                lock (waitForConfirmationLock)
                                {
                                    if (WaitForConfirmation != RequestType.WriteTagMemoryBlock)
                                    {
                                        break;
                                    }
                                    timeoutCounter--;
                                    if (timeoutCounter == 0)
                                    {
                                        TagMemoryReadWriteProgress[CurrentMemoryBlock] = 0;
                                        OnWriteTagMemoryProgressChanged();
                                        WaitForConfirmation = RequestType.None;
                                        break;
                                    }
                                }
                                Thread.Sleep(1);
                            }
                        }
                        catch (Exception)
                        {
                            lock (waitForConfirmationLock)
                            {
                                TagMemoryReadWriteProgress[CurrentMemoryBlock] = 0;
                                OnWriteTagMemoryProgressChanged();
                                WaitForConfirmation = RequestType.None;
                            }
                        }
                    }
                    // A block that did not confirm marks the whole write as failed, but the
                    // remaining blocks are still sent.
                    if (!writeTagMemoryBlockSuccess)
                    {
                        writeTotalTagMemorySuccess = false;
                    }
                    CurrentMemoryBlock++;
                }
                if (!writeTotalTagMemorySuccess)
                {
                    OnWriteTagMemoryFailed();
                }
                else
                {
                    OnWriteTagMemorySuccessful();
                }
            }
        }
        #endregion
        #endregion
    }
    #endregion
}
