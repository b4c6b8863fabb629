using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace ReaderManagement
{
    /// <summary>
    /// Rfid reader, used to connect and communicate with a reader.
    /// </summary>
    public partial class RfidReader
    {
        /// <summary>
        /// Reflect the msg.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="PCDtoPICC">PCD to PICC value.</param>
        /// <param name="PICCtoPCD">PICC to PCD value.</param>
        public void Reflect(string msg, short PCDtoPICC, short PICCtoPCD)
        {
            string reflectRequest = "AT+REFLECT," + PCDtoPICC.ToString() + "," + PICCtoPCD + "=" + msg + "\r\n";
            AddRequestToQueue(new Request(reflectRequest, RequestType.Reflect));
        }

        /// <summary>
        /// Updates the iso modes.
        /// </summary>
        public void UpdateIsoModes()
        {
            string reflectRequest = "AT+ISOSEL?\r\n";
            AddRequestToQueue(new Request(reflectRequest, RequestType.UpdateIsoMode));
        }

        /// <summary>
        /// Activates the antenna.
        /// </summary>
        /// <param name="antenna">The antenna.</param>
        public void ActivateAntenna(int antenna)
        {
            string activateRequest = "AT+ANT" + antenna + "\r\n";
            AddRequestToQueue(new Request(activateRequest, RequestType.ActivateAntenna));
        }

        /// <summary>
        /// Gets the ScanModeFlags that are active on the reader.
        /// scanModeF contains the scan mode flags to which <code>ChangeScanMode(...)</code> sets the reader.
        /// </summary>
        public ScanModeFlags ScanModeF
        {
            get
            {
                lock (this.scanModeFLock)
                {
                    return this.scanModeF;
                }
            }
            private set
            {
                lock (this.scanModeFLock)
                {
                    this.scanModeF = value;
                }
            }
        }

        /// <summary>
        /// Gets the ScanModeFlags that will be set on the reader, when 
        /// some action triggers a ScanModeFlags change for example.
        /// </summary>
        public ScanModeFlags ScanModeFNew
        {
            get
            {
                lock (this.scanModeFNewLock)
                {
                    return this.scanModeFNew;
                }
            }
            private set
            {
                lock (this.scanModeFNewLock)
                {
                    this.scanModeFNew = value;
                }
            }
        }

        /// <summary>
        /// Sets scanMode flags 0.
        /// </summary>
        public void DisableScan()
        {
            if (FirmwareVersionGreaterOrEqualThan("2.06"))
            {
                // Passing false for every flag still leaves Multi set, because the flag overload
                // always adds it; only the Enable bit turns scanning off.
                ChangeScanMode(false, false, false, false, false, false, false, false, false);
            }
            else
            {
                // Firmware older than 2.06 takes the single numeric scan mode, so scanning is
                // switched off with mode 0 instead of the per-flag overload.
                ChangeScanMode(0);
            }
        }

        /// <summary>
        /// Converts the scan mode to ScanFlags.
        /// </summary>
        /// <param name="scanMode">The scan mode.</param>
        /// <returns></returns>
        private ScanModeFlags ConvertScanModeToFlags(short scanMode)
        {
            // Maps the numeric scan mode of older firmware onto flags. Every non-zero mode
            // includes Enable. Mode 0 and any value outside 1 to 7 both give no flags, so an
            // unknown mode reads the same as scanning off.
            switch (scanMode)
            {
                case 0:
                    return 0;
                case 1:
                    return ScanModeFlags.Enable;
                case 2:
                    return ScanModeFlags.Enable | ScanModeFlags.Data;
                case 3:
                    return ScanModeFlags.Enable | ScanModeFlags.AC;
                case 4:
                    return ScanModeFlags.Enable | ScanModeFlags.AC | ScanModeFlags.Data;
                case 5:
                    return ScanModeFlags.Enable | ScanModeFlags.Ant;
                case 6:
                    return ScanModeFlags.Enable | ScanModeFlags.Ant | ScanModeFlags.Data;
                case 7:
                    return ScanModeFlags.Enable | ScanModeFlags.Ant | ScanModeFlags.Data | ScanModeFlags.AC;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Changes the scan mode.
        /// </summary>
        /// <param name="scanMode">The scan mode.</param>
        public void ChangeScanMode(short scanMode)
        {
            AddRequestToQueue(new Request(scanMode, RequestType.ChangeScanMode));
        }

        /// <summary>
        /// Changes the scan mode.
        /// </summary>
        /// <param name="smEnable">if set to <c>true</c> [sm enable].</param>
        /// <param name="smAc">if set to <c>true</c> [sm ac].</param>
        /// <param name="smAnt">if set to <c>true</c> [sm ant].</param>
        /// <param name="smRssi">if set to <c>true</c> [sm rssi].</param>
        /// <param name="smData">if set to <c>true</c> [sm data].</param>
        /// <param name="smShort">if set to <c>true</c> [sm short].</param>
        /// <param name="smType">if set to <c>true</c> [sm type].</param>
        public void ChangeScanMode(bool smEnable, bool smAc, bool smAnt, bool smRssi, bool smData, bool smShort, bool smType)
        {
            ScanModeFlags flags = 0;
            if (smEnable)
            {
                flags |= ScanModeFlags.Enable;
            }
            if (smAc)
            {
                flags |= ScanModeFlags.AC;
            }
            if (smAnt)
            {
                flags |= ScanModeFlags.Ant;
            }
            if (smRssi)
            {
                flags |= ScanModeFlags.Rssi;
            }
            if (smData)
            {
                flags |= ScanModeFlags.Data;
            }
            if (smShort)
            {
                flags |= ScanModeFlags.Short;
            }
            if (smType)
            {
                flags |= ScanModeFlags.Type;
            }

            // Multi is added to every flag set sent from here, whatever the caller passes.
            flags |= ScanModeFlags.Multi;

            // A test reader never reaches the queue. It clears the cached tag state, stores the
            // flags at once and raises the success event synchronously, as if the reader had
            // confirmed.
            if (IsTestReader)
            {
                // The tag information, memory and progress are cleared so that data read under the
                // old scan mode is not shown under the new one.
                TagInformation = null;
                TagMemory = null;
                TagMemoryReadWriteProgress = null;
                ScanModeF = flags;
                TriggerEvent(true, RequestType.ChangeScanMode);
                return;
            }

            AddRequestToQueue(new Request(flags, RequestType.ChangeScanModeFlags));
        }

        /// <summary>
        /// Same as the seven-flag overload, with an added Temperature flag. smBeep is accepted but
        /// sets no flag.
        /// </summary>
        public void ChangeScanMode(bool smEnable, bool smAc, bool smAnt, bool smRssi, bool smData, bool smShort, bool smType, bool smTemp, bool smBeep)
        {
            ScanModeFlags flags = 0;
            if (smEnable)
            {
                flags |= ScanModeFlags.Enable;
            }
            if (smAc)
            {
                flags |= ScanModeFlags.AC;
            }
            if (smAnt)
            {
                flags |= ScanModeFlags.Ant;
            }
            if (smRssi)
            {
                flags |= ScanModeFlags.Rssi;
            }
            if (smData)
            {
                flags |= ScanModeFlags.Data;
            }
            if (smShort)
            {
                flags |= ScanModeFlags.Short;
            }
            if (smType)
            {
                flags |= ScanModeFlags.Type;
            }
            if (smTemp)
            {
                flags |= ScanModeFlags.Temperature;
            }

            // As in the other overloads, Multi is always set.
            flags |= ScanModeFlags.Multi;
            if (IsTestReader)
            {
                TagInformation = null;
                TagMemory = null;
                TagMemoryReadWriteProgress = null;
                ScanModeF = flags;
                TriggerEvent(true, RequestType.ChangeScanMode);
                return;
            }

            AddRequestToQueue(new Request(flags, RequestType.ChangeScanModeFlags));
        }

        /// <summary>
        /// Unlike the bool overloads, this path has no test-reader shortcut and always queues the
        /// request.
        /// </summary>
        public void ChangeScanModeByEnum(ScanModeFlags flags)
        {
            // Multi is forced on even when the caller's flags leave it out.
            flags |= ScanModeFlags.Multi;
            AddRequestToQueue(new Request(flags, RequestType.ChangeScanModeFlags));
        }

        /// <summary>
        /// Used to refresh the AT+Scan settings on the reader without updating the settings with the parameters of the
        /// last AT+Scan.
        /// </summary>
        public void ResetScanMode()
        {
            // The request carries no payload. The command it sends is built where ResetScanMode
            // requests are processed.
            AddRequestToQueue(new Request(null, RequestType.ResetScanMode));
        }

        /// <summary>
        /// Updates the scan mode.
        /// </summary>
        public void UpdateScanMode()
        {
            AddRequestToQueue(new Request("AT+SCAN?\r\n", RequestType.UpdateScanMode));
        }

        /// <summary>
        /// Generate a challenge.
        /// </summary>
        public void GetChallenge()
        {
            AddRequestToQueue(new Request("AT+Challenge\r\n", RequestType.GetChallenge));
        }

        /// <summary>
        /// Updates the antenna count.
        /// </summary>
        public void UpdateAntennaeCount()
        {
            AddRequestToQueue(new Request("AT+ANT?\r\n", RequestType.UpdateAntennaCount));
        }

        /// <summary>
        /// Updates the hf field status.
        /// </summary>
        public void UpdateHfFieldStatus()
        {
            AddRequestToQueue(new Request("AT+RF?\r\n", RequestType.UpdateHfFieldStatus));
        }

        /// <summary>
        /// Performs a scan for tag and would receive its system information and memory dump.
        /// </summary>
        public void ScanForTagSystemInformation()
        {
            AddRequestToQueue(new Request("AT+S\r\n", RequestType.UpdateTagInformations));
        }

        /// <summary>
        /// DO NOT USE THIS. This is for internal use only. 
        /// Gets the current read tag memory progress.
        /// </summary>
        public short[] TagMemoryReadWriteProgress
        {
            get
            {
                lock (tagMemoryReadWriteProgressLock)
                {
                    return tagMemoryReadWriteProgress;
                }
            }
            private set
            {
                lock (tagMemoryReadWriteProgressLock)
                {
                    tagMemoryReadWriteProgress = value;
                }
            }
        }

        /// <summary>
        /// Writes the tag memory.
        /// </summary>
        /// <param name="newTagMemory">The new tag memory.</param>
        /// <param name="requestFlag">if set to <c>true</c> [request flag].</param>
        public void WriteTagMemory(byte[,] newTagMemory, bool requestFlag)
        {
            // A null memory image is dropped silently; no thread is started and no event is
            // raised.
            if (newTagMemory == null)
            {
                return;
            }

            // The write runs on its own thread, so this method returns before any data reaches the
            // tag. Results arrive only through events.
            ParameterizedThreadStart writeTagMemoryHelperStart = new ParameterizedThreadStart(WriteTagMemoryHelper);
            Thread writeTagMemoryHelperThread = new Thread(writeTagMemoryHelperStart) { IsBackground = true }; // "IsBackground = true" kills the thread when the program exits, even when it's not finished. 
            writeTagMemoryHelperThread.Start(new TagMemoryToWrite(newTagMemory, requestFlag));
            Thread.Sleep(0);   // This tells the CPU to finish the thread if it has free cycles, instead of when it's more convenient for the CPU. It does not and cannot guarantee that the thread is finished after the call.
        }

        /// <summary>
        /// Writes the tag memory.
        /// </summary>
        /// <param name="newTagMemory">The new tag memory.</param>
        /// <param name="requestFlag">if set to <c>true</c> [request flag].</param>
        /// <param name="blocksToLock">The blocks to lock.</param>
        /// <param name="uid">The uid.</param>
        public void WriteTagMemory(byte[,] newTagMemory, bool requestFlag, bool[] blocksToLock, string uid)
        {
            if (newTagMemory == null)
            {
                return;
            }

            // Same as the two-argument overload, but the helper also gets the blocks to lock and
            // the uid to address.
            ParameterizedThreadStart lockTagBlocksHelper = new ParameterizedThreadStart(WriteTagMemoryHelper);
            Thread lockTagBlocksThread = new Thread(lockTagBlocksHelper) { IsBackground = true }; // "IsBackground = true" kills the thread when the program exits, even when it's not finished. 
            lockTagBlocksThread.Start(new TagMemoryToWrite(newTagMemory, requestFlag, blocksToLock, uid));
            Thread.Sleep(0);   // This tells the CPU to finish the thread if it has free cycles, instead of when it's more convenient for the CPU. It does not and cannot guarantee that the thread is finished after the call.
        }

        /// <summary>
        /// Gets the tag memory.
        /// </summary>
        public byte[,] TagMemory
        {
            get
            {
                lock (tagMemoryLock)
                {
                    return tagMemory;
                }
            }
            private set
            {
                lock (tagMemoryLock)
                {
                    this.tagMemory = value;
                }
            }
        }

        /// <summary>
        /// Reads a tags entire tag memory.
        /// </summary>
        public void ReadTagMemory()
        {
            // Reading in bunches is only possible when the tag's size is known and fits the bunch
            // limit. Otherwise the memory is read by the helper thread.
            bool readMemoryInBunches = true;

            lock (tagInformationLock)
            {
                // With no tag information the size is unknown, so the bunch path is skipped.
                // Example: 28 blocks of 4 bytes is 112 bytes and is still read in bunches; 29
                // blocks of 4 bytes is 116 and is not.
                if (TagInformation == null
                    || (TagInformation.BlockCount * TagInformation.BlockSize) > 112)  // see AT command reference, p. 59 "memory dump bunches"
                {
                    readMemoryInBunches = false;
                }
            }

            // Bunch reads also need firmware 2.06 or later. Unlike the other commands, this one is
            // queued without a line ending.
            if (readMemoryInBunches && FirmwareVersionGreaterOrEqualThan("2.06"))
            {
                AddRequestToQueue(new Request("AT+R", RequestType.GetTagMemoryBunch));
            }
            else
            {
                ThreadStart readTagMemoryHelperStart = new ThreadStart(ReadTagMemoryHelper);
                Thread readTagMemoryThread = new Thread(readTagMemoryHelperStart) { IsBackground = true }; // "IsBackground = true" kills the thread when the program exits, even when it's not finished. 
                readTagMemoryThread.Start();
                Thread.Sleep(0);   // This tells the CPU to finish the thread if it has free cycles, instead of when it's more convenient for the CPU. It does not and cannot guarantee that the thread is finished after the call.
            }

        }

        /// <summary>
        /// Performs a inventory scan for tags.
        /// </summary>
        /// <param name="antiCollision">if set to <c>true</c> [anti collision].</param>
        public void InventoryScan(bool antiCollision)
        {
            if (antiCollision)
            {
                AddRequestToQueue(new Request("AT+A\r\n", RequestType.InventoryScan));
            }
            else
            {
                AddRequestToQueue(new Request("AT+I\r\n", RequestType.InventoryScan));
            }
        }

        /// <summary>
        /// Gets the register content.
        /// </summary>
        public byte[] RegisterContent
        {
            get
            {
                lock (this.registerContentLock)
                {
                    return registerContent;
                }
            }
            private set
            {
                lock (this.registerContentLock)
                {
                    this.registerContent = value;
                }
            }
        }

        /// <summary>
        /// Reads a register.
        /// </summary>
        /// <param name="register">The register.</param>
        public void ReadRegister(byte register)
        {
            // The register address is sent as two uppercase hex digits, for example 10 becomes
            // "0A". The pair's key of 1 tells the response handler how many answers to expect.
            string ReadRegisterCommand = "AT+TRREG," + string.Format("{0:x2}", register).ToUpper() + "\r";
            AddRequestToQueue(new Request(new KeyValuePair<int, string>(1, ReadRegisterCommand), RequestType.ReadRegister));
        }

        /// <summary>
        /// Reads multiple registers
        /// </summary>
        /// <param name="register">The registers, less than 3 registers per call are recommended</param>
        public void ReadRegisterMulti(byte[] register)
        {
            // Longer lists are split into chunks of at most three registers, and each chunk is
            // queued as its own request. Example: 7 registers become requests of 3, 3 and 1, in
            // order.
            if (register.Length > 3)
            {
                for (int i = 0; i < register.Length; i += 3)
                {
                    byte[] subregister = new byte[Math.Min(3, register.Length - i)];
                    for (int j = 0; j < subregister.Length; j++)
                    {
                        subregister[j] = register[i + j];
                    }
                    ReadRegisterMulti(subregister);
                }
                return;
            }

            // An empty array falls through to here and queues a request with an empty command and
            // an expected count of 0.
            string ReadRegisterCommand = "";
            for (int i = 0; i < register.Length; i++)
            {
                // Each register read ends with only "\r", so several reads are joined into one
                // string, and the pair's key holds the number of answers expected.
                ReadRegisterCommand += "AT+TRREG," + string.Format("{0:x2}", register[i]).ToUpper() + "\r";
            }
            AddRequestToQueue(new Request(new KeyValuePair<int, string>(register.Length, ReadRegisterCommand), RequestType.ReadRegister));
        }

        /// <summary>
        /// Writes a register.
        /// </summary>
        /// <param name="register">The register.</param>
        /// <param name="value">The value.</param>
        public void WriteRegister(byte register, byte value)
        {
            // Register address and value are both sent as two uppercase hex digits, followed by
            // the write password.
            string WriteRegisterCommand = "AT+TWREG," + string.Format("{0:x2}", register).ToUpper() + "," + string.Format("{0:x2}", value).ToUpper() + ",<REGISTER_WRITE_PASSWORD>\r";
            AddRequestToQueue(new Request(WriteRegisterCommand, RequestType.WriteRegister));
        }

        /// <summary>
        /// Gets the configuration register contents.
        /// </summary>
        public byte[] ConfigRegisterContent
        {
            get
            {
                lock (this.configRegisterContentLock)
                {
                    return configRegisterContent;
                }
            }
            private set
            {
                lock (this.configRegisterContentLock)
                {
                    this.configRegisterContent = value;
                }
            }
        }

        /// <summary>
        /// Sends a ReadConfigRegister request to the reader, which would lead to a <code>event ReadConfigRegisterSuccessFulAdv</code>
        /// or a <code>event ReadConfigRegisterFailed</code>
        /// </summary>
        /// <param name="register">The register to read.</param>
        public void ReadConfigRegister(byte register)
        {
            ReadConfigRegister(new byte[] { register }, RequestPriority.Default, null);
        }

        /// <summary>
        /// Sends a ReadConfigRegister requests to the reader, which would lead to a <code>event ReadConfigRegisterSuccessFulAdv</code>
        /// or a <code>event ReadConfigRegisterFailed</code>
        /// </summary>
        /// <param name="register">A non empty array of config registers.</param>
        public void ReadConfigRegister(byte[] register)
        {
            ReadConfigRegister(register, RequestPriority.Default, null);
        }

        /// <summary>
        /// Sends a ReadConfigRegister request to the reader, which would lead to a <code>event ReadConfigRegisterSuccessFulAdv</code>
        /// or a <code>event ReadConfigRegisterFailed</code>
        /// </summary>
        /// <param name="register">A non empty array of config registers.</param>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        /// <param name="identifier">An object which is send back with the result of the ReadConfigRegister.</param>
        public void ReadConfigRegister(byte[] register, RequestPriority priority, Object identifier)
        {
            // Same chunking as ReadRegisterMulti, but five registers per request. Every chunk
            // keeps the caller's priority and identifier, so one identifier can come back in
            // several result events.
            if (register.Length > 5)
            {
                for (int i = 0; i < register.Length; i += 5)
                {
                    byte[] subregister = new byte[Math.Min(5, register.Length - i)];
                    for (int j = 0; j < subregister.Length; j++)
                    {
                        subregister[j] = register[i + j];
                    }
                    ReadConfigRegister(subregister, priority, identifier);
                }
                return;
            }

            string ReadConfigRegisterCommand = "";
            for (int i = 0; i < register.Length; i++)
            {
                // Config register numbers are sent in decimal, for example 10 becomes "10".
                // ToUpper has no effect on decimal digits.
                ReadConfigRegisterCommand += "AT+Config," + string.Format("{0:d}", register[i]).ToUpper() + "?\r";
            }
            // The key is the number of queries joined in this command. The identifier goes with
            // the request so the result event can carry it back.
            AddRequestToQueue(new Request(new KeyValuePair<int, string>(register.Length, ReadConfigRegisterCommand), RequestType.ReadConfigRegister, null, identifier), priority);
        }

        /// <summary>
        /// This triggers when a ReadConfigRegister request was unsuccessful.
        /// </summary>
        public event EventHandler readConfigRegisterFailed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { readConfigRegisterFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { readConfigRegisterFailedEvent -= value; }
        }


        /// <summary>
        /// This triggers when a ReadConfigRegister request is successful.
        /// </summary>
        public event EventHandler<ReadRegisterEventArgs> readConfigRegisterSuccessful
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { readConfigRegisterSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { readConfigRegisterSuccessfulEvent -= value; }
        }

        /// <summary>
        /// This triggers when a ReadConfigRegister request was unsuccessful.
        /// </summary>
        public event EventHandler<ReadConfigRegisterEventArgs> readConfigRegisterFailedAdv
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { readConfigRegisterFailedAdvEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { readConfigRegisterFailedAdvEvent -= value; }
        }

        /// <summary>
        /// This triggers when a ReadConfigRegister was successful.
        /// </summary>
        public event EventHandler<ReadConfigRegisterEventArgs> readConfigRegisterSuccessfulAdv
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { readConfigRegisterSuccessfulAdvEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { readConfigRegisterSuccessfulAdvEvent -= value; }
        }

        /// <summary>
        /// Sends a WriteConfigRegister request to the reader, which would lead to a <code> event WriteConfigRegisterSuccessFul</code>
        /// or to a <code> event WriteConfigRegisterFailed</code>
        /// </summary>
        /// <param name="register">The config register.</param>
        /// <param name="value">The value.</param>
        public void WriteConfigRegister(byte register, byte value)
        {
            WriteConfigRegister(register, value, RequestPriority.Default, null);
        }

        /// <summary>
        /// Sends a WriteConfigRegister request to the reader, which would lead to a <code> event WriteConfigRegisterSuccessFul</code>
        /// or to a <code> event WriteConfigRegisterFailed</code>
        /// </summary>
        /// <param name="register">The config register.</param>
        /// <param name="value">The value.</param>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        /// <param name="identifier">An object which is send back with the result of the WriteConfigRegister.</param>
        public void WriteConfigRegister(byte register, byte value, RequestPriority priority, Object identifier)
        {
            // The register number is sent in decimal but the value in two-digit uppercase hex.
            // Example: register 12 with value 255 becomes "AT+Config,12=FF".
            string WriteConfigRegisterCommand = "AT+Config," + string.Format("{0:d}", register).ToUpper() + "=" + string.Format("{0:x2}", value).ToUpper() + "\r";
            AddRequestToQueue(
                new Request(WriteConfigRegisterCommand, RequestType.WriteConfigRegister, new Object[] 
                    { new WriteConfigRegisterEventArgs{ Identifier = identifier, Register = register, Value = value} },
                    identifier), 
                priority);
        }

        /// <summary>
        /// Same command with the fixed config password appended. It always uses default priority
        /// and no identifier.
        /// </summary>
        public void WriteConfigRegisterPW(byte register, byte value)
        {
            string WriteConfigRegisterCommand = "AT+Config," + string.Format("{0:d}", register).ToUpper() + "=" + string.Format("{0:x2}", value).ToUpper() + ",<CONFIG_WRITE_PASSWORD>\r";
            AddRequestToQueue(
                new Request(WriteConfigRegisterCommand, RequestType.WriteConfigRegister, new Object[] 
                    { new WriteConfigRegisterEventArgs{ Identifier = null, Register = register, Value = value} },
                    null), 
                RequestPriority.Default);
        }

        /// <summary>
        /// Here the caller supplies the password, which is inserted into the command as given,
        /// followed by "\r".
        /// </summary>
        public void WriteConfigRegisterCustomPW(byte register, byte value, string password)
        {
            string WriteConfigRegisterCommand = "AT+Config," + string.Format("{0:d}", register).ToUpper() + "=" + string.Format("{0:x2}", value).ToUpper() + "," + password + "\r";
            AddRequestToQueue(
                new Request(WriteConfigRegisterCommand, RequestType.WriteConfigRegister, new Object[] 
                    { new WriteConfigRegisterEventArgs{ Identifier = null, Register = register, Value = value} },
                    null), 
                RequestPriority.Default);
        }

        /// <summary>
        /// This event triggers when the WriteConfigRegister request was unsuccessful.
        /// </summary>
        public event EventHandler writeConfigRegisterFailed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { writeConfigRegisterFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { writeConfigRegisterFailedEvent -= value; }
        }

        /// <summary>
        /// This event triggers when the WriteConfigRegister request is successful.
        /// </summary>
        public event EventHandler writeConfigRegisterSuccessful
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { writeConfigRegisterSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { writeConfigRegisterSuccessfulEvent -= value; }
        }

        /// <summary>
        /// This event triggers when the WriteConfigRegister request was unsuccessful.
        /// </summary>
        public event EventHandler<WriteConfigRegisterEventArgs> writeConfigRegisterFailedAdv
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { writeConfigRegisterFailedAdvEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { writeConfigRegisterFailedAdvEvent -= value; }
        }

        /// <summary>
        /// This event triggers when the WriteConfigRegister request is successful.
        /// </summary>
        public event EventHandler<WriteConfigRegisterEventArgs> writeConfigRegisterSuccessfulAdv
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { writeConfigRegisterSuccessfulAdvEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { writeConfigRegisterSuccessfulAdvEvent -= value; }
        }

        /// <summary>
        /// Changes the HF field status.
        /// </summary>
        /// <param name="activate">if set to <c>true</c> [activate].</param>
        public void ChangeHfFieldStatus(bool activate)
        {
            AddRequestToQueue(new Request((short)(activate ? 1 : 0), RequestType.ChangeHfFieldStatus));
        }

        /// <summary>
        /// Resets the reader in the specified timeout.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        public void ResetReader(int timeout)
        {
            AddRequestToQueue(new Request("ATZ" + timeout + "\r\n", RequestType.ReaderReset));
        }

        /// <summary>
        /// Gets the state of the LED.
        /// </summary>
        /// <param name="antenna">The antenna.</param>
        public void GetLEDStateSingle(int antenna)
        {
            AddRequestToQueue(new Request("AT+LED," + antenna + "?\r\n", RequestType.GetLEDStateSingle));
        }

        /// <summary>
        /// Gets the state of the LED for all antennae.
        /// </summary>
        public void GetAllLEDStates()
        {
            AddRequestToQueue(new Request("AT+LED?\r\n", RequestType.GetLEDStateMulti));
        }

        /// <summary>
        /// Sets the state of a single antenna led.
        /// </summary>
        /// <param name="antenna">The antenna.</param>
        /// <param name="state">The state.</param>
        public void SetLEDStateSingle(int antenna, short state)
        {
            // Only states 0, 1 and 2 are accepted. Any other value is dropped silently and raises
            // no event.
            if (state != 0 && state != 1 && state != 2)
            {
                return;
            }
            // A test reader raises the success event at once, yet the request is still queued
            // afterwards, because there is no return here.
            if (IsTestReader)
            {
                OnSetLEDStateSuccessful(new LEDStateSingleEventArgs(antenna, state));
            }
            AddRequestToQueue(new Request(new GetSetLEDStateArgs(antenna, state, 0), RequestType.SetLEDState));
        }

        /// <summary>
        /// Sets the state of a single antenna led and retries when it fails
        /// </summary>
        /// <param name="antenna">The antenna.</param>
        /// <param name="state">The state.</param>
        /// <param name="retries"> The number of retries.</param>
        public void SetLEDStateSingle(int antenna, short state, short retries)
        {
            // Same checks as the single-attempt overload. The retry count is passed along in the
            // request arguments.
            if (state != 0 && state != 1 && state != 2)
            {
                return;
            }
            if (IsTestReader)
            {
                OnSetLEDStateSuccessful(new LEDStateSingleEventArgs(antenna, state));
            }
            AddRequestToQueue(new Request(new GetSetLEDStateArgs(antenna, state, retries), RequestType.SetLEDState));
        }

        /// <summary>
        /// Reads the tag memory block.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="blockId">The block id.</param>
        /// <param name="count">The count.</param>
        public void ReadTagMemoryBlock(string uid, int blockId, int count)
        {
            // The uid goes in the payload ahead of the command text so the response handler can
            // match answers to the tag.
            AddRequestToQueue(new Request(new string[] { uid, "AT+R," + uid + "," + blockId + "," + count + "\r\n" }, RequestType.ReadTagMemory));
        }

        /// <summary>
        /// Reads the tag memory.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="pos">The pos.</param>
        /// <param name="length">The length.</param>
        public bool ReadTagMemory(string uid, int pos, int length)
        {
            // Returns false and queues nothing when the uid is missing, the position is negative
            // or the length is under 1.
            if (String.IsNullOrEmpty(uid) || pos < 0 || length < 1) return false;

            AddRequestToQueue(new Request(new string[] { uid, "AT+Read," + uid + "," + pos + "," + length + "\r\n" }, RequestType.ReadTagMemory));

            return true;
        }

        /// <summary>
        /// Writes the tag memory.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="pos">The pos.</param>
        /// <param name="mem">The mem.</param>
        public void WriteTagMemory(string uid, int pos, string mem)
        {
            WriteTagMemory(uid, pos, mem, RequestPriority.Default, null);
        }

        /// <summary>
        /// Writes the tag memory.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="pos">The pos.</param>
        /// <param name="mem">The mem.</param>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        /// <param name="identifier">An object which is send back with the result of the WriteConfigRegister.</param>
        public void WriteTagMemory(string uid, int pos, string mem, RequestPriority priority, Object identifier)
        {
            // A null or empty string writes nothing and raises no event.
            if (String.IsNullOrEmpty(mem))
                return;
            byte[] mem_ = new byte[mem.Length];
            for (int i = 0; i < mem.Length; i++)
            {
                try
                {
                    // Each character is converted to one byte. A character above 255 makes
                    // Convert.ToByte throw, and that byte becomes 0 in the event content. The text
                    // sent to the reader still carries the original character.
                    mem_[i] = Convert.ToByte(mem[i]);
                }
                catch (Exception)
                {
                    mem_[i] = 0;
                }
            }

            // The header gives the character count and ends with a carriage return (char 13), and
            // the data follows directly in the same string.
            AddRequestToQueue(
                new Request(
                    new string[] { uid, "AT+Write," + uid + "," + pos + "," + mem.Length + Convert.ToChar(13) + mem },
                    RequestType.WriteTagMemory, null, null, new MemoryContentArgs { Uid = uid, Position = pos, Content = mem_, Identifier = identifier }),
                priority);
        }
        /// <summary>
        /// Writes the tag memory.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="pos">The pos.</param>
        /// <param name="mem">The mem.</param>
        public void WriteTagMemory(string uid, int pos, byte[] mem)
        {
            WriteTagMemory(uid, pos, mem, RequestPriority.Default, null);
        }
        /// <summary>
        /// Writes the tag memory.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="pos">The pos.</param>
        /// <param name="mem">The memory buffer.</param>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        /// <param name="identifier">An object which is send back with the result of the WriteConfigRegister.</param>
        public void WriteTagMemory(string uid, int pos, byte[] mem, RequestPriority priority, Object identifier)
        {
            if (mem == null)
                return;

            // For a byte buffer, the header string and the raw bytes are kept as separate payload
            // items, so the data is not turned into text here.
            AddRequestToQueue(new Request(
                new Object[] { uid, "AT+Write," + uid + "," + pos + "," + mem.Length + Convert.ToChar(13), mem },
                RequestType.WriteTagMemory, null, identifier, new MemoryContentArgs { Uid = uid, Position = pos, Content = mem, Identifier = identifier }),
                priority);
        }


        /// <summary>
        /// Writes a given content on the display of the reader
        /// </summary>
        /// <param name="content">Content to display</param>
        /// <param name="identifier">Object used to identify the request</param>
        public void WriteDisplay(string content, object identifier)
        {
            // A null content is sent as an empty display write, not rejected.
            if (content == null)
                content = "";
            string cmd = "AT+WriteDisplay=" + content + "\r\n";

            AddRequestToQueue(new Request(cmd, RequestType.WriteDisplay, null, identifier, new WriteDisplayEventArgs(content) { Identifier = identifier }));
        }

        /// <summary>
        /// Only "OK" or a line starting with "ERROR" completes the request. Any other line is
        /// ignored, and the request keeps waiting for confirmation.
        /// </summary>
        private void ParseWriteDisplayAnswer(string answer)
        {
            if (answer.Equals("OK"))
            {
                this.TriggerEventInContext<WriteDisplayEventArgs>(writeDisplaySuccessfulEvent, CurrentRequest.Arguments as WriteDisplayEventArgs);
                waitForConfirmation = RequestType.None;
            }
            else if (answer.StartsWith("ERROR"))
            {
                this.TriggerEventInContext<WriteDisplayEventArgs>(writeDisplayFailedEvent, CurrentRequest.Arguments as WriteDisplayEventArgs);
                waitForConfirmation = RequestType.None;
            }

        }

        /// <summary>
        /// This triggers if writeDisplay() request was succesful
        /// </summary>
        public event EventHandler<WriteDisplayEventArgs> writeDisplaySuccessful
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { writeDisplaySuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { writeDisplaySuccessfulEvent -= value; }
        }

        /// <summary>
        /// This triggers if writeDisplay() request failed
        /// </summary>
        public event EventHandler<WriteDisplayEventArgs> writeDisplayFailed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { writeDisplayFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { writeDisplayFailedEvent -= value; }
        }

        /// <summary>
        /// Changes the battery charge state.
        /// </summary>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        public void ChangeBatteryChargeState(bool enabled)
        {
            if (enabled)
            {
                AddRequestToQueue(new Request("AT+PC_CHRG_EN\r\n", RequestType.ChangeBatteryChargeState));
            }
            else
            {
                AddRequestToQueue(new Request("AT+PC_CHRG_DE\r\n", RequestType.ChangeBatteryChargeState));
            }
        }

        /// <summary>
        /// Changes the battery current.
        /// </summary>
        /// <param name="current">The current.</param>
        public void ChangeBatteryCurrent(BatteryCurrent current)
        {
            // Any value other than the three listed, including an undefined enum value, falls back
            // to the 100 mA setting.
            if (current == BatteryCurrent.mA1500)
            {
                AddRequestToQueue(new Request("AT+PC_CHRG_USB=1500\r\n", RequestType.ChangeBatteryChargeCurrent));
            }
            else if (current == BatteryCurrent.mA0900)
            {
                AddRequestToQueue(new Request("AT+PC_CHRG_USB=0900\r\n", RequestType.ChangeBatteryChargeCurrent));
            }
            else if (current == BatteryCurrent.mA0500)
            {
                AddRequestToQueue(new Request("AT+PC_CHRG_USB=0500\r\n", RequestType.ChangeBatteryChargeCurrent));
            }
            else
            {
                AddRequestToQueue(new Request("AT+PC_CHRG_USB=0100\r\n", RequestType.ChangeBatteryChargeCurrent));
            }
        }

        /// <summary>
        /// Gets the battery voltage.
        /// </summary>
        public void GetBatteryVoltage()
        {
            GetBatteryVoltage(RequestPriority.Default);
        }

        /// <summary>
        /// Gets the battery voltage.
        /// </summary>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        public void GetBatteryVoltage(RequestPriority priority)
        {
            AddRequestToQueue(new Request("AT+PC_FUEL_VOLT\r\n", RequestType.GetBatteryVoltage), priority);
        }

        /// <summary>
        /// Gets the battery capacity.
        /// </summary>
        public void GetBatteryCapacity()
        {
            GetBatteryCapacity(RequestPriority.Default);
        }

        /// <summary>
        /// Gets the battery capacity.
        /// </summary>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        public void GetBatteryCapacity(RequestPriority priority)
        {
            AddRequestToQueue(new Request("AT+PC_FUEL_CAP\r\n", RequestType.GetBatteryCapacity), priority);
        }

        /// <summary>
        /// Gets the battery current.
        /// </summary>
        public void GetBatteryCurrent()
        {
            GetBatteryCurrent(RequestPriority.Default);
        }

        /// <summary>
        /// Gets the battery current.
        /// </summary>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        public void GetBatteryCurrent(RequestPriority priority)
        {
            AddRequestToQueue(new Request("AT+PC_FUEL_CUR\r\n", RequestType.GetBatteryCurrent), priority);
        }

        /// <summary>
        /// Gets the battery percent.
        /// </summary>
        public void GetBatteryPercent()
        {
            GetBatteryPercent(RequestPriority.Default);
        }

        /// <summary>
        /// Gets the battery percent.
        /// </summary>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        public void GetBatteryPercent(RequestPriority priority)
        {
            AddRequestToQueue(new Request("AT+PC_FUEL_PERCENT\r\n", RequestType.GetBatteryPercent), priority);
        }

        /// <summary>
        /// Gets the battery time remaining.
        /// </summary>
        public void GetBatteryTimeRemaining()
        {
            GetBatteryTimeRemaining(RequestPriority.Default);
        }

        /// <summary>
        /// Gets the battery time remaining.
        /// </summary>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        public void GetBatteryTimeRemaining(RequestPriority priority)
        {
            AddRequestToQueue(new Request("AT+PC_FUEL_REMAIN_TIME\r\n", RequestType.GetBatteryTimeRemaining), priority);
        }

        /// <summary>
        /// Gets the state of the battery charge.
        /// </summary>
        public void GetBatteryChargeState()
        {
            GetBatteryChargeState(RequestPriority.Default);
        }

        /// <summary>
        /// Gets the state of the battery charge.
        /// </summary>
        /// <param name="priority">The priority with which the request should be prosessed.</param>
        public void GetBatteryChargeState(RequestPriority priority)
        {
            // Both fields start as null so that the parser can tell an OK with no status line
            // apart from a real result.
            AddRequestToQueue(new Request("AT+PC_CHRG_EN?\r\n", RequestType.GetBatteryChargeState, new Object[] { new GetBatteryChargeStateEventArgs { ChargingEnabled = null, IsCharging = null } }), priority);
        }

        /// <summary>
        /// This event triggers when the command was unsuccessful.
        /// </summary>
        public event EventHandler getBatteryChargeStateFailed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { getBatteryChargeStateFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { getBatteryChargeStateFailedEvent -= value; }
        }

        /// <summary>
        /// This event triggers when copmmand was successful.
        /// </summary>
        public event EventHandler<GetBatteryChargeStateEventArgs> getBatteryChargeStateSuccessful
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { getBatteryChargeStateSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { getBatteryChargeStateSuccessfulEvent -= value; }
        }

        private void ParseGetBatteryChargeStateAnswer(string line)
        {
            // Matches "+CHRG=" followed by two 0/1 digits separated by a slash. The first digit is
            // at index 6 of the match and the second at index 8.
            Regex r = new Regex(@"\+CHRG=[01]/[01]");
            Match m = r.Match(line);
            if (m.Success)
            {
                (CurrentRequest.Parameters[0] as GetBatteryChargeStateEventArgs).ChargingEnabled = m.Value[6] == '0' ? false : true;
                (CurrentRequest.Parameters[0] as GetBatteryChargeStateEventArgs).IsCharging = m.Value[8] == '0' ? false : true;
            }

            // The status line is expected before the "OK". If OK arrives and IsCharging is still
            // null, the request counts as failed even though the reader answered OK.
            if (line.Equals("OK"))
            {
                if ((CurrentRequest.Parameters[0] as GetBatteryChargeStateEventArgs).IsCharging != null)
                {
                    this.TriggerEventInContext<GetBatteryChargeStateEventArgs>(getBatteryChargeStateSuccessfulEvent, CurrentRequest.Parameters[0] as GetBatteryChargeStateEventArgs);
                }
                else
                {
                    TriggerEventInGuiContext(getBatteryChargeStateFailedEvent);
                }
                // Clearing waitForConfirmation ends the current request on both OK and ERROR.
                // Other lines leave it waiting.
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {
                TriggerEventInGuiContext(getBatteryChargeStateFailedEvent);
                waitForConfirmation = RequestType.None;
            }
        }


        /// <summary>
        /// Sets the state of the write tag to memory.
        /// </summary>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        public void SetWriteTagToMemoryState(bool enabled)
        {
            if (enabled)
            {
                // The requested state is stored in the parameters so that the success and failure
                // events can report which state was asked for.
                AddRequestToQueue(new Request("AT+MEM_Write=ON\r\n", RequestType.SetWriteTagToMemoryState, new Object[] { new SetWriteTagToMemoryStateEventArgs { Enable = enabled } }));
            }
            else
            {
                AddRequestToQueue(new Request("AT+MEM_Write=OFF\r\n", RequestType.SetWriteTagToMemoryState, new Object[] { new SetWriteTagToMemoryStateEventArgs { Enable = enabled } }));
            }
        }

        /// <summary>
        /// This event triggers when the command was unsuccessful.
        /// </summary>
        public event EventHandler<SetWriteTagToMemoryStateEventArgs> setWriteTagToMemoryStateFailed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { setWriteTagToMemoryStateFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { setWriteTagToMemoryStateFailedEvent -= value; }
        }

        /// <summary>
        /// This event triggers when the command was successful.
        /// </summary>
        public event EventHandler<SetWriteTagToMemoryStateEventArgs> setWriteTagToMemoryStateSuccessful
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { setWriteTagToMemoryStateSuccessfulEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { setWriteTagToMemoryStateSuccessfulEvent -= value; }
        }

        private void ParseSetWriteTagToMemoryStateAnswer(string line)
        {
            if (line.Equals("OK"))
            {
                this.TriggerEventInContext<SetWriteTagToMemoryStateEventArgs>(setWriteTagToMemoryStateSuccessfulEvent, CurrentRequest.Parameters[0] as SetWriteTagToMemoryStateEventArgs);
                waitForConfirmation = RequestType.None;
            }
            else if (line.StartsWith("ERROR"))
            {

                this.TriggerEventInContext<SetWriteTagToMemoryStateEventArgs>(setWriteTagToMemoryStateFailedEvent, CurrentRequest.Parameters[0] as SetWriteTagToMemoryStateEventArgs);
                waitForConfirmation = RequestType.None;
            }

        }

        /// <summary>
        /// Gets the state of the write tag to memory.
        /// </summary>
        public void GetWriteTagToMemoryState()
        {
            // Enable starts as null so that the response handler can tell whether a state was
            // actually reported.
            AddRequestToQueue(new Request("AT+MEM_Write?\r\n", RequestType.GetWriteTagToMemoryState, new Object[] { new GetWriteTagToMemoryStateEventArgs { Enable = null } }));
        }
    }
}
