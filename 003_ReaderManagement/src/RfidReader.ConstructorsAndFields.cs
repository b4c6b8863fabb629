/*
 * Builds an RfidReader in one of two ways and holds its state. The hardware constructor attaches
 * DataReceivedHandler to the port, starts the background SendRequestToReader thread and then calls
 * the Update methods. The test constructor sets scan mode and field state itself, attaches no
 * handler, and can also start a StressTest thread. Most fields of reader state sit next to a lock
 * object of their own. CloseSerialPort ends a reader by clearing IsAlive and signalling
 * waitHandle. ParseLine cuts received text into lines at '\r', scan lines become AddRfidTag or
 * RemoveRfidTagAntenna calls, and lines starting with ERROR raise OnReceivedErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;

namespace ReaderManagement
{
    public partial class RfidReader
    {
        #region Constructors

        /// <summary>
        /// Takes over the open port of a reader that the Manager has found: hooks the receive
        /// handler, starts the sender thread and asks the reader for its state.
        /// </summary>
        public RfidReader(SerialPort serialPort, string readerType, bool allowSoundPlay, bool allowHfPowerSet, SynchronizationContext context, bool tagEmulatorMode, bool displayBatteryState)
        {
            guiSynchContext = context;
            mySerialPort = serialPort;
            PortName = serialPort.PortName;
            ReaderType = readerType;
            AllowSoundPlay = allowSoundPlay;
            AllowHfPowerSet = allowHfPowerSet;
            IsTagEmulatorMode = tagEmulatorMode;
            DisplayBatteryState = displayBatteryState;

            // Attached only after every field above is set, because SerialPort raises DataReceived
            // on a separate thread as soon as data arrives.
            mySerialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
            // A background thread, so a reader that is still open does not keep the process from
            // exiting.
            new Thread(SendRequestToReader) { IsBackground = true }.Start();

            UpdateReaderInformations();
            UpdateHfFieldStatus();
            UpdateAntennaeCount();
            UpdateScanMode();
            UpdateIsoModes();
        }

        /// <summary>
        /// A test reader without hardware: its port is never opened, it holds generated tags and
        /// answers scan mode changes itself.
        /// </summary>
        public RfidReader(SerialPort serialPort, string readerType, bool allowSoundPlay, bool allowHfPowerSet, SynchronizationContext context, int antennaCount, int tagCount, bool stressTest)
        {
            guiSynchContext = context;
            mySerialPort = serialPort;
            PortName = serialPort.PortName;
            ReaderType = readerType;
            AllowSoundPlay = allowSoundPlay;
            AllowHfPowerSet = allowHfPowerSet;
            // The test reader sets its state directly: scanning enabled and field status 1. A
            // hardware reader starts at Unknown and -1 until the reader answers.
            IsTestReader = true;
            ScanModeF = ScanModeFlags.Enable;
            HfFieldStatus = 1;

            // No DataReceived handler is attached to this port, so nothing the port could receive
            // reaches the parser.
            new Thread(SendRequestToReader) { IsBackground = true }.Start();
            ConfigureTestReader(antennaCount, tagCount);

            if (stressTest)
            {
                // Set before the StressTest thread starts, so the UID is already in place when
                // that thread first runs.
                currentTestUid = createUID(1);
                new Thread(StressTest) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// For readers that are not reached through a serial port.
        /// </summary>
        protected RfidReader()
        {
        }

        #endregion

        #region Fields

        private SynchronizationContext guiSynchContext;
        private SerialPort mySerialPort;
        private string portName = "";
        /// <summary>
        /// Text received but not yet taken as lines. ParseLine takes complete lines from the front
        /// of such a buffer and leaves any partial line for later.
        /// </summary>
        private string receivedData = "";
        private object receivedDataLock = new object();
        private List<RfidTag> tagList = new List<RfidTag>();
        private TagChangedEventHandler tagChangedEvent;

        // request handling
        private LinkedList<Request> requestQueue = new LinkedList<Request>();
        private LinkedList<Request> lowPriorityRequestQueue = new LinkedList<Request>();
        private object requestQueueLock = new object();
        private object requestLock = new object();
        /// <summary>
        /// Created unsignalled. CloseSerialPort sets it, and since it is a ManualResetEvent it then
        /// stays set for every later wait.
        /// </summary>
        private ManualResetEvent waitHandle = new ManualResetEvent(false);
        private RequestType waitForConfirmation = RequestType.None;
        private object waitForConfirmationLock = new object();

        // answer of the current request
        private object requestInfoLock = new object();
        private object requestAnswer;
        private string requestAssociatedUid;
        private int requestAssociatedBlock;
        private bool[] requestBlocksToLock;
        private string reflectErrorMessage = "";
        private SensorCalibration requestedCalibration;
        private short newHfFieldStatusToSet;
        private Regex parseForTagRegex;
        private Match parseForTagMatch;
        /// <summary>
        /// Matches answers that begin with two numbers, a comma and a colon, such as "3,12:...".
        /// Singleline lets the final .* run on across line breaks.
        /// </summary>
        private Regex parseReadAllTagsFromMemoryAnswerRegex = new Regex(@"^\d+,\d+:.*", RegexOptions.Singleline);

        // reader state
        private string readerType;
        private object readerTypeLock = new object();
        private string firmwareVersion;
        private object firmwareVersionLock = new object();
        private string firmwareBuild;
        private object firmwareBuildLock = new object();
        private string firmwareDate;
        private object firmwareDateLock = new object();
        private string serialNumber;
        private object serialNumberLock = new object();
        private int antennaeCount;
        private object antennaeCountLock = new object();
        private bool isoselectEnabled;
        private object isoselectEnabledLock = new object();
        /// <summary>
        /// Fixed at three entries, and newIsoModes below has the same size.
        /// </summary>
        private bool[] isoModes = new bool[3];
        private object isoModesLock = new object();
        private bool[] newIsoModes = new bool[3];
        private object newIsoModesLock = new object();
        private bool allowSoundPlay;
        private object allowSoundPlayLock = new object();
        private bool allowHfPowerSet;
        private object allowHfPowerSetLock = new object();
        private bool displayBatteryState;
        /// <summary>
        /// -1 until a field status is known. The test constructor sets 1.
        /// </summary>
        private short hfFieldStatus = -1;
        private object hfFieldStatusLock = new object();
        /// <summary>
        /// Unknown until the reader reports it. The test constructor sets Enable.
        /// </summary>
        private ScanModeFlags scanModeF = ScanModeFlags.Unknown;
        private object scanModeFLock = new object();
        private ScanModeFlags scanModeFNew = ScanModeFlags.Unknown;
        private object scanModeFNewLock = new object();
        /// <summary>
        /// 256 bytes each, so any byte-valued index from 0 to 255 fits.
        /// </summary>
        private byte[] registerContent = new byte[256];
        private object registerContentLock = new object();
        private byte[] configRegisterContent = new byte[256];
        private object configRegisterContentLock = new object();
        private bool demoMode;
        private bool showTags;
        private object demoModeLock = new object();

        // tag memory
        private TagSystemInformation tagInformation;
        private object tagInformationLock = new object();
        private byte[,] tagMemory;
        private object tagMemoryLock = new object();
        private short[] tagMemoryReadWriteProgress;
        private object tagMemoryReadWriteProgressLock = new object();
        private int currentMemoryBlock;
        private object currentMemoryBlockLock = new object();
        private bool readTagMemoryBlockSuccess;
        private bool readTotalTagMemorySuccess;
        private bool writeTagMemoryBlockSuccess;
        private bool writeTotalTagMemorySuccess;

        // firmware update
        private byte[] firmware;
        private int updateStep;
        private bool updateInProgress;
        private object updateInProgressLock = new object();
        private bool changeScanModeForUpdate;
        private int changeScanModeForUpdateRetries;
        private int currentUpdatePacket;
        private object currentUpdatePacketLock = new object();
        private int totalUpdatePackets;
        private object totalUpdatePacketsLock = new object();

        // 4b5b line code of the firmware update: the 16 data symbols, then the control symbols
        // Q, I, J, K, T, R, S and H. J (0x18) starts a packet, T (0x0D) ends it.
        private static readonly byte[] encodedBits = new byte[]
        {
            0x1E, 0x09, 0x14, 0x15, 0x0A, 0x0B, 0x0E, 0x0F, 0x12, 0x13, 0x16, 0x17, 0x1A, 0x1B, 0x1C, 0x1D,
            0x00, 0x1F, 0x18, 0x11, 0x0D, 0x07, 0x19, 0x04
        };
        /// <summary>
        /// The inverse of encodedBits for the 16 data symbols, indexed by a 5-bit code from 0 to
        /// 31. Control-symbol codes and unused codes give 0xFF. For example, encodedBits[2] is 0x14
        /// and decodedBits[0x14] is 0x02.
        /// </summary>
        private static readonly byte[] decodedBits = new byte[]
        {
            0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01, 0x04, 0x05, 0xFF, 0xFF, 0x06, 0x07,
            0xFF, 0xFF, 0x08, 0x09, 0x02, 0x03, 0x0A, 0x0B, 0xFF, 0xFF, 0x0C, 0x0D, 0x0E, 0x0F, 0x00, 0xFF
        };

        // EMVCo test
        private int emvCoTestState;
        private string emvCoTestMessage = "";
        private bool emvCoTestHasFailed;
        private string emvCoErrorMessage;

        // test reader
        private string currentTestUid;
        private short currentTestAnt;
        private string currentTestMem;

        // event backing fields
        private EventHandler readConfigRegisterFailedEvent, writeConfigRegisterFailedEvent, writeConfigRegisterSuccessfulEvent;
        private EventHandler getBatteryChargeStateFailedEvent, getWriteTagToMemoryStateFailedEvent, getWriteTagToMemoryModeFailedEvent;
        private EventHandler clearReaderMemoryFailedEvent, clearReaderMemorySuccessfulEvent, getReaderMemorySizeFailedEvent;
        private EventHandler writePrepareFailedEvent, writePrepareSuccessfulEvent, getFillLevelFailedEvent;
        private EventHandler<ReadRegisterEventArgs> readConfigRegisterSuccessfulEvent;
        private EventHandler<ReadConfigRegisterEventArgs> readConfigRegisterFailedAdvEvent, readConfigRegisterSuccessfulAdvEvent;
        private EventHandler<WriteConfigRegisterEventArgs> writeConfigRegisterFailedAdvEvent, writeConfigRegisterSuccessfulAdvEvent;
        private EventHandler<WriteDisplayEventArgs> writeDisplaySuccessfulEvent, writeDisplayFailedEvent;
        private EventHandler<GetBatteryChargeStateEventArgs> getBatteryChargeStateSuccessfulEvent;
        private EventHandler<SetWriteTagToMemoryStateEventArgs> setWriteTagToMemoryStateFailedEvent, setWriteTagToMemoryStateSuccessfulEvent;
        private EventHandler<GetWriteTagToMemoryStateEventArgs> getWriteTagToMemoryStateSuccessfulEvent;
        private EventHandler<ReadTagFromMemoryEventArgs> readTagFromMemoryFailedEvent, readTagFromMemorySuccessfulEvent;
        private EventHandler<ReadAllTagsFromMemoryEventArgs> readAllTagsFromMemoryFailedEvent, readAllTagsFromMemorySuccessfulEvent;
        private EventHandler<GetReaderMemorySizeEventArgs> getReaderMemorySizeSuccessfulEvent;
        private EventHandler<SetWriteTagToMemoryModeEventArgs> setWriteTagToMemoryModeFailedEvent, setWriteTagToMemoryModeSuccessfulEvent;
        private EventHandler<GetWriteTagToMemoryModeEventArgs> getWriteTagToMemoryModeSuccessfulEvent;
        private EventHandler<SetWritePrepareEventArgs> setWritePrepareFailedEvent, setWritePrepareSuccessfulEvent;
        private EventHandler<GetWritePrepareEventArgs> getWritePrepareFailedEvent, getWritePrepareSuccessfulEvent;
        private EventHandler<ClearWritePrepareEventArgs> clearWritePrepareFailedEvent, clearWritePrepareSuccessfulEvent;
        private EventHandler<GetDeviceTimeEventArgs> getDeviceTimeFailedEvent, getDeviceTimeSuccessfulEvent;
        private EventHandler<SetDeviceTimeEventArgs> setDeviceTimeFailedEvent, setDeviceTimeSuccessfulEvent;
        private EventHandler<GetOptionFlagEventArgs> getOptionFlagFailedEvent, getOptionFlagSuccessfulEvent;
        private EventHandler<SetOptionFlagEventArgs> setOptionFlagFailedEvent, setOptionFlagSuccessfulEvent;
        private TagStateEventHandler lockTransponderBlockSuccessfulEvent, lockTransponderBlockFailedEvent, getTransponderLockStateSuccessfulEvent, getTransponderLockStateFailedEvent;
        private EventHandler<FillLevelCalibrationEventArgs> calibrateSensorSuccessfulEvent, calibrateSensorFailedEvent;
        private EventHandler<FillLevelEventArgs> getFillLevelSuccessfulEvent;
        private EventHandler<StringEventArgs> writeNdefSuccessfulEvent, writeNdefFailedEvent;

        #endregion

        #region State

        /// <summary>
        /// The sender thread runs while this is true; CloseSerialPort ends it.
        /// </summary>
        public bool IsAlive { get; private set; } = true;

        /// <summary>
        /// The test constructor sets this to true. The hardware constructor leaves it false.
        /// </summary>
        public bool IsTestReader { get; private set; }

        /// <summary>
        /// Comes from the hardware constructor's argument and stays false for a test reader.
        /// </summary>
        public bool IsTagEmulatorMode { get; private set; }

        private int ReadRegisterResponsesLeft { get; set; }

        private int ReadConfigRegisterResponsesLeft { get; set; }

        private int SetLEDAntenna { get; set; }

        private short SetLEDState { get; set; }

        private short SetLEDRetries { get; set; }

        #endregion

        #region Port

        /// <summary>
        /// Used to end both hardware and test readers; a test reader's port is never opened.
        /// </summary>
        public void CloseSerialPort()
        {
            try
            {
                // The handler is detached before closing so no more received data is handled. Any
                // exception from detaching, closing or disposing is swallowed, so the steps below
                // still run.
                MySerialPort.DataReceived -= DataReceivedHandler;
                MySerialPort.Close();
                MySerialPort.Dispose();
            }
            catch (Exception) { }

            // Cleared after the port work, whatever happened there.
            IsAlive = false;

            lock (requestQueueLock)
            {
                // Wakes a thread waiting on waitHandle so it can see IsAlive false.
                waitHandle.Set();
            }
        }

        #endregion

        #region Line Handling

        /// <summary>
        /// Takes the first line, up to its '\r', out of the buffer. Returns false while the
        /// buffer holds no complete line.
        /// </summary>
        private bool ParseLine(ref string line, ref string buffer)
        {
            // Example: with buffer "\nOK\r+SCAN", line becomes "OK" (Trim removes newlines at both
            // ends) and buffer becomes "+SCAN", and the method returns true. A second call finds
            // no '\r', returns false and leaves both unchanged. A buffer that starts with "\r"
            // gives an empty line and true.
            int end = buffer.IndexOf('\r');
            if (end < 0)
            {
                return false;
            }
            line = buffer.Substring(0, end).Trim('\n');
            buffer = buffer.Substring(end + 1);
            return true;
        }

        // A tag that scan mode reports, e.g. "+SCAN:+UID=E004015000000001,ANT=1,RSSI=5/3,DATA=414243,BC=28,TYPE=ISO 15693,TEMP=215"
        private static readonly Regex scanTagAddedRegex = new Regex(@"^\+SCAN:\+UID=([0-9A-F]{16})");
        // A tag that left the field, e.g. "+SCAN:-UID=E004015000000001,ANT=1"
        private static readonly Regex scanTagRemovedRegex = new Regex(@"^\+SCAN:-UID=([0-9A-F]{16})");

        /// <summary>
        /// Builds a new regex on each call, with key inserted as pattern text. The value runs up to
        /// the next comma, so a value that contains a comma is cut there. Returns null if the key
        /// is absent and "" if it is present but empty. Because a leading comma is required, the
        /// first field, UID, is never found this way. On the sample line, RSSI gives "5/3" and TYPE
        /// gives "ISO 15693".
        /// </summary>
        private static string ScanField(string line, string key)
        {
            Match match = new Regex("," + key + "=([^,]*)").Match(line);
            return match.Success ? match.Groups[1].Value : null;
        }

        private bool ParseLineForNewTag(string line)
        {
            // Only UIDs of exactly 16 uppercase hex digits match. Other lines return false and
            // leave the tag list unchanged.
            Match match = scanTagAddedRegex.Match(line);
            if (!match.Success)
            {
                return false;
            }

            string antenna = ScanField(line, "ANT");
            string rssi = ScanField(line, "RSSI");
            string blockCount = ScanField(line, "BC");
            string temperature = ScanField(line, "TEMP");
            // -1/-1 stays only if RSSI is missing or has no '/'. For "5/3" the values are 5 and 3.
            // A half that fails to parse becomes 0, because TryParse writes 0 on failure.
            short rssi1 = -1, rssi2 = -1;
            if (rssi != null && rssi.Contains("/"))
            {
                short.TryParse(rssi.Substring(0, rssi.IndexOf('/')), out rssi1);
                short.TryParse(rssi.Substring(rssi.IndexOf('/') + 1), out rssi2);
            }
            // A missing antenna, block count or temperature becomes 0, and missing DATA or TYPE
            // are passed as null. Convert throws if ANT, BC or TEMP is present but not a number.
            // TEMP=215 is passed on unchanged as 215.
            AddRfidTag(match.Groups[1].Value, rssi1, rssi2, antenna == null ? (short)0 : Convert.ToInt16(antenna),
                ScanField(line, "DATA"), blockCount == null ? 0 : Convert.ToInt32(blockCount), ScanField(line, "TYPE"),
                temperature == null ? 0 : Convert.ToInt32(temperature));
            return true;
        }

        private bool ParseLineForTagRemoved(string line)
        {
            Match match = scanTagRemovedRegex.Match(line);
            if (!match.Success)
            {
                return false;
            }

            string antenna = ScanField(line, "ANT");
            // With no ANT field, antenna 0 is passed.
            RemoveRfidTagAntenna(match.Groups[1].Value, antenna == null ? (short)0 : Convert.ToInt16(antenna));
            return true;
        }

        private void ParseErrorMessage(string line)
        {
            // Only lines that begin with "ERROR" raise the event; every other line is ignored
            // here.
            if (line.StartsWith("ERROR"))
            {
                OnReceivedErrorMessage(new StringEventArgs(line));
            }
        }

        private static bool IsValidUid(string uid)
        {
            // Accepts only exactly 16 uppercase hex digits, the same form the scan regexes
            // capture. Lowercase letters, another length or null give false.
            return uid != null && Regex.IsMatch(uid, "^[0-9A-F]{16}$");
        }

        #endregion
    }
}
