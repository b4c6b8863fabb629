/*
 * Drives a serial-port RFID reader: command frames are queued and written one at a time by a
 * background sender thread, and framed answers are parsed in the port's DataReceived handler.
 * Before each write the sender stores the request type in WaitForConfirmation and polls it until a
 * parser, a NAK or SYN reply, or its own countdown sets it back to None, so one command is
 * outstanding at a time. A second background thread runs the scan cycle, alternating antenna
 * switches and inventory requests and waiting on the scanCycleLock fields for each answer. New
 * UIDs are kept in a tag list, and results are posted as events to the GUI SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTD2XX_NET;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.IO.Ports;

namespace ReaderManagement
{
	/// <summary>
	/// Klasse um auf Reader vom Hersteller Scemtec
	/// (akkr Reader CSL-UFR1080/4) über die serielle Schnittstelle zugreifen zu können.
	/// </summary>
    public class ScemtecReader
    {
        #region Constructors

		/// <summary>
		/// Konstruktor der Klasse. Öffnet eine Verbindung zum angegebenen Port und startet
		/// die Threads für das Senden von Anfragen an den Scemtec.
		/// </summary>
		/// <param name="serialPort">Port auf dem der Scemtec verfügbar ist</param>
		/// <param name="context">Synchronisierungskontext des Thread der GUI bzw. Main-Thread</param>
		public ScemtecReader(SerialPort serialPort, string type, string serialNumber, SynchronizationContext context)
		{
            // Stored first because every event raiser posts through this context, and the threads
            // started further down can raise events as soon as answers arrive.
            this.guiSynchContext = context;

			// The MySerialPort setter locks on whatever object the field holds at that moment,
			// here the placeholder port created by the field initializer, and then swaps in the
			// caller's port.
			this.MySerialPort = serialPort;
			this.PortName = serialPort.PortName;

			this.SerialNumber = serialNumber;
            this.ReaderType = type;

            // Verwendung für Antennenauswahl-Array
            this.UseAntennaSelectionArray = false;
            // The array always has exactly four entries, indexed by antenna number minus one;
            // starting with all entries true means GetNextAntenna visits every antenna if the
            // array is switched on before any entry is changed.
            this.antennaSelectionArray = new bool[DEFAULT_ANTENNA_COUNT] { true, true, true, true };

            //Event für das Empfangen von Daten am ausgewählten Port registrieren
            this.MySerialPort.DataReceived += new SerialDataReceivedEventHandler(this.DataReceivedHandler);

            //ManualResetEvent initialisieren um den Thread zum Senden von Anfragen zu synchronisieren
            this.waitHandle = new ManualResetEvent(false);

			//Start des Thread zum Senden von Anfragen
			Thread senderThread = new Thread(new ParameterizedThreadStart(this.SendRequestToReader));
			// A background thread does not keep the process alive; its loop also ends on its own
			// once IsAlive turns false and the wait handle is set.
			senderThread.IsBackground = true;
			senderThread.Start();

            // Set after the sender thread is running; the setter clamps the value to 1..4 and
            // raises updatedAntennaCount through the GUI context.
            this.AntennaCount = DEFAULT_ANTENNA_COUNT;

            // These two requests are queued in this order and sent in this order: first the
            // current power is read into RfPowerStep, then step 3 is set, and RfPowerStep becomes
            // 3 once the set is confirmed.
            this.SendGetRfPowerRequest();
            this.SendSetRfPowerRequest(DEFAULT_POWER);

            // Started after the power requests are queued, so its first antenna switch to antenna
            // 1 lands behind them in the FIFO queue.
            Thread scanCycleThread = new Thread(new ParameterizedThreadStart(this.SendNextScanCycleCommand));
            scanCycleThread.IsBackground = true;
            scanCycleThread.Start();
		}

        #endregion Constructors

        #region ScemtecProperties

        /// <summary>
        /// Placeholder object created at field initialization; the constructor replaces it with the
        /// caller's port.
        /// </summary>
        SerialPort mySerialPort = new SerialPort();

		/// <summary>
		/// Serielle Schnittstelle über die dieser Reader auf die Hardware des Scemtec HF-Readers zugreifen kann.
		/// </summary>
        private SerialPort MySerialPort
        {
            get
            {
                SerialPort serialPort;
                lock (this.mySerialPort) { serialPort = this.mySerialPort; }
                return serialPort;
            }

            set
            {
                lock (this.mySerialPort) { this.mySerialPort = value; }
            }
        }

        /// <summary>
        /// Starts as an empty string; the PortName accessors lock on the string object currently
        /// held in this field.
        /// </summary>
        string portName = "";

		/// <summary>
		/// Name der seriellen Schnittstelle an welcher der Reader angeschlossen ist.
		/// </summary>
        public string PortName
        {
            get
            {
                string portName;
                lock (this.portName) { portName = this.portName; }
                return portName;
            }

            private set
            {
                lock (this.portName) { this.portName = value; }
            }
        }

        /// <summary>
        /// Read by both background loops on every pass; CloseSerialPort sets it to false, which
        /// ends both threads.
        /// </summary>
        bool isAlive = true;
        object isAliveLock = new object();

		/// <summary>
		/// Wenn das IsAlive-Flag auf false gesetzt ist werden die Threads für das Senden
		/// von Anfragen beendet.
		/// </summary>
        public bool IsAlive
        {
            get
            {
                bool isAlive;
                lock (this.isAliveLock) { isAlive = this.isAlive; }
                return isAlive;
            }
        
            private set
            {
                lock (this.isAliveLock) { this.isAlive = value; }
            }
        }

        /// <summary>
        /// Backing field for IsAutoScan; guarded by isAutoScanLock.
        /// </summary>
        bool isAutoScan = false;

		/// <summary>
		/// Flag ob der Reader im Autoscan-Modus ist.
		/// true = Autoscan-Modus
		/// false = manueller Modus
		/// </summary>
        object isAutoScanLock = new object();

        /// <summary>
        /// Read by the scan-cycle thread on each pass; true makes it alternate antenna switches and
        /// inventory requests on its own.
        /// </summary>
        public bool IsAutoScan
        {
            get
            {
                bool isAutoScan;
                lock (this.isAutoScanLock) { isAutoScan = this.isAutoScan; }
                return isAutoScan;
            }

            set
            {
                lock (this.isAutoScanLock)
                {
                    // Setting the same value again returns early, so the cycle statistics are only
                    // reset on a real change.
                    if (this.isAutoScan == value) return;

                    this.isAutoScan = value;

                    // ResetScanCycleStats takes cycleStatsLock while isAutoScanLock is still held,
                    // so the flag change and the reset happen together.
                    this.ResetScanCycleStats();
                }
            }
        }

        bool isAntennaScan = false;

        /// <summary>
        /// Flag ob die zusätzliche, auf Hardware basierende, Antennenumschaltung vorhanden ist.
        /// true = vorhanden
        /// false = nicht vorhanden
        /// </summary>
        object isAntennaScanLock = new object();

        /// <summary>
        /// When true and IsAutoScan is false, the scan thread repeats inventory requests on the
        /// current antenna without switching; it also suppresses the manual inventory success and
        /// failure events.
        /// </summary>
        public bool IsAntennaScan
        {
            get
            {
                bool isAntennaScan;
                lock (this.isAntennaScanLock) { isAntennaScan = this.isAntennaScan; }
                return isAntennaScan;
            }

            set
            {
                lock (this.isAntennaScanLock)
                {
                    if (this.isAntennaScan == value) return;

                    this.isAntennaScan = value;

                    this.ResetScanCycleStats();
                }
            }
        }

        /// <summary>
        /// The flag and the four-entry selection array share antennaArrayLock, which GetNextAntenna
        /// and Parse6C24Answer also take.
        /// </summary>
        bool useAntennaSelectionArray = false;
        bool[] antennaSelectionArray;
        object antennaArrayLock = new object();

        /// <summary>
        /// When true, GetNextAntenna skips antennas whose entry is false, and Parse6C24Answer
        /// clears the last-changed antenna if that antenna is deselected.
        /// </summary>
        public bool UseAntennaSelectionArray
        {
            get
            {
                bool usingAntennaArray;
                lock (this.antennaArrayLock) { usingAntennaArray = this.useAntennaSelectionArray; }
                return usingAntennaArray;
            }

            set
            {
                lock (this.antennaArrayLock) { this.useAntennaSelectionArray = value; }
            }
        }

        /// <summary>
        /// The four AntennaNSelectedInArray properties map antenna N to array index N minus one.
        /// </summary>
        public bool Antenna1SelectedInArray
        {
            get
            {
                bool selectedInArray;
                lock (this.antennaArrayLock) { selectedInArray = this.antennaSelectionArray[0]; }
                return selectedInArray;
            }
            set { lock (this.antennaArrayLock) { this.antennaSelectionArray[0] = value; } }
        }

        public bool Antenna2SelectedInArray
        {
            get
            {
                bool selectedInArray;
                lock (this.antennaArrayLock) { selectedInArray = this.antennaSelectionArray[1]; }
                return selectedInArray;
            }
            set { lock (this.antennaArrayLock) { this.antennaSelectionArray[1] = value; } }
        }

        public bool Antenna3SelectedInArray
        {
            get
            {
                bool selectedInArray;
                lock (this.antennaArrayLock) { selectedInArray = this.antennaSelectionArray[2]; }
                return selectedInArray;
            }
            set { lock (this.antennaArrayLock) { this.antennaSelectionArray[2] = value; } }
        }

        public bool Antenna4SelectedInArray
        {
            get
            {
                bool selectedInArray;
                lock (this.antennaArrayLock) { selectedInArray = this.antennaSelectionArray[3]; }
                return selectedInArray;
            }
            set { lock (this.antennaArrayLock) { this.antennaSelectionArray[3] = value; } }
        }

        #endregion ScemtecProperties

        /// <summary>
        /// Closing errors are swallowed so that the flag change and the wake-up below always
        /// happen.
        /// </summary>
        public void CloseSerialPort()
        {
            try
            {
                this.MySerialPort.Close();
                GC.ReRegisterForFinalize(this.MySerialPort.BaseStream);
                this.MySerialPort.Dispose();
            }
            catch (Exception) { }

            // Ends the sender loop once it wakes, and the scan loop at its next check.
            this.IsAlive = false;

            lock (this.requestQueueLock)
            { 
                // The sender thread may be blocked in WaitOne with an empty queue; setting the
                // handle wakes it so it can see IsAlive is false and leave its loop. Done under
                // requestQueueLock like every other Set and Reset of this handle.
                this.waitHandle.Set();
            }
        }

        #region Antenna

        /// <summary>
        /// Also fixes the size of the selection array and the modulus used by GetNextAntenna.
        /// </summary>
        const int DEFAULT_ANTENNA_COUNT = 4;

        int selectedAntenna;
        int antennaCount;

        object antennaLock = new object();

        /// <summary>
        /// Set only by Parse200DAnswer after a switch is confirmed; changedAntenna is raised only
        /// when the number actually changes, and it is posted while antennaLock is held.
        /// </summary>
        public int SelectedAntenna
        {
            get
            {
                int antenna;
                lock (this.antennaLock) { antenna = this.selectedAntenna; }
                return antenna;
            }

            private set
            {
                lock (this.antennaLock) 
                {
                    if (this.selectedAntenna == value) return;

                    this.selectedAntenna = value;
                    this.OnChangedAntenna(new IntegerEventArgs(value));
                }
            }
        }

        /// <summary>
        /// The value is clamped to 1..4, for example 6 becomes 4 and 0 becomes 1.
        /// updatedAntennaCount is raised after the lock is released, even when the value did not
        /// change.
        /// </summary>
        public int AntennaCount
        {
            get
            {
                int antennaCount;
                lock (this.antennaLock) { antennaCount = this.antennaCount; }
                return antennaCount;
            }

            set
            {
                lock (this.antennaLock)
                {
                    if (value > 4)
                    {
                        this.antennaCount = 4;
                    }
                    else if (value < 1)
                    {
                        this.antennaCount = 1;
                    }
                    else
                    {
                        this.antennaCount = value;
                    }
                }

                this.OnUpdatedAntennaCount();
            }
        }

        int rfPowerStep;
        object rfPowerStepLock = new object();

        /// <summary>
        /// Written from power answers and from the sender thread; every set raises updatedRfPower,
        /// whether or not the step changed.
        /// </summary>
        public int RfPowerStep
        {
            get
            {
                int rfPower;
                lock (this.rfPowerStepLock) { rfPower = this.rfPowerStep; }
                return rfPower;
            }
            set
            {
                lock (this.rfPowerStepLock) { this.rfPowerStep = value; }
                this.OnUpdatedRfPower();
            }
        }

        #endregion Antenna

        #region Send Requests to Scemtec

        #region Public SendRequests

        #region Antenna

        /// <summary>
        /// Out-of-range numbers wrap around: with AntennaCount 4, antenna 0 becomes 4 and antenna 5
        /// becomes 1. The request is always marked as manual, so setAntennaSuccessful or
        /// setAntennaFailed is raised for it.
        /// </summary>
        public void SendSetAntennaMuxRequest(int antenna)
        {
            if (antenna < 1) this.SendSetAntennaMuxRequest(false, this.AntennaCount);
            else if (antenna > this.AntennaCount) this.SendSetAntennaMuxRequest(false, 1);
            else this.SendSetAntennaMuxRequest(false, antenna);
        }

		/// <summary>
		/// Zum definierten Antennen-Port wechseln
		/// </summary>
		/// <param name="antenna">Antenne</param>
        private void SendSetAntennaMuxRequest(bool autoScan, int antenna)
        {
            // In normal mode each antenna 1 to 4 has its own fixed frame and any other number
            // queues nothing. While ConfigIsOverwritten is true, every antenna number sends the
            // same frame that antenna 3 uses in normal mode, while the request still carries the
            // requested number.
            if (!this.ConfigIsOverwritten)
            {
                if (antenna == 1)
                {
                    byte[] request = { (byte)CmdByte.STX, (byte)'2', (byte)'0', (byte)'0', (byte)'D', (byte)'0', (byte)'0', (byte)'1', (byte)'0', (byte)CmdByte.ETX, (byte)'v' };
                    // The details are passed as autoScan, then antenna; the sender reads them back
                    // as RequestDetails[0] (bool) and RequestDetails[1] (int).
                    this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetAntennaMux, autoScan, antenna));
                }
                else if (antenna == 2)
                {
                    byte[] request = { (byte)CmdByte.STX, (byte)'2', (byte)'0', (byte)'0', (byte)'D', (byte)'0', (byte)'0', (byte)'2', (byte)'0', (byte)CmdByte.ETX, (byte)'u' };
                    this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetAntennaMux, autoScan, antenna));
                }
                else if (antenna == 3)
                {
                    byte[] request = { (byte)CmdByte.STX, (byte)'2', (byte)'0', (byte)'0', (byte)'D', (byte)'0', (byte)'0', (byte)'3', (byte)'0', (byte)CmdByte.ETX, (byte)'t' };
                    this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetAntennaMux, autoScan, antenna));
                }
                else if (antenna == 4)
                {
                    byte[] request = { (byte)CmdByte.STX, (byte)'2', (byte)'0', (byte)'0', (byte)'D', (byte)'0', (byte)'0', (byte)'4', (byte)'0', (byte)CmdByte.ETX, (byte)'s' };
                    this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetAntennaMux, autoScan, antenna));
                }
            }
            else
            {
                // Because LastAntennaSetCmd is taken from the request details, SelectedAntenna
                // still reports the requested antenna after the switch is confirmed, even though
                // the frame is the same for every number.
                if (antenna == 1)
                {
                    byte[] request = { (byte)CmdByte.STX, (byte)'2', (byte)'0', (byte)'0', (byte)'D', (byte)'0', (byte)'0', (byte)'3', (byte)'0', (byte)CmdByte.ETX, (byte)'t' };
                    this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetAntennaMux, autoScan, antenna));
                }
                else if (antenna == 2)
                {
                    byte[] request = { (byte)CmdByte.STX, (byte)'2', (byte)'0', (byte)'0', (byte)'D', (byte)'0', (byte)'0', (byte)'3', (byte)'0', (byte)CmdByte.ETX, (byte)'t' };
                    this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetAntennaMux, autoScan, antenna));
                }
                else if (antenna == 3)
                {
                    byte[] request = { (byte)CmdByte.STX, (byte)'2', (byte)'0', (byte)'0', (byte)'D', (byte)'0', (byte)'0', (byte)'3', (byte)'0', (byte)CmdByte.ETX, (byte)'t' };
                    this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetAntennaMux, autoScan, antenna));
                }
                else if (antenna == 4)
                {
                    byte[] request = { (byte)CmdByte.STX, (byte)'2', (byte)'0', (byte)'0', (byte)'D', (byte)'0', (byte)'0', (byte)'3', (byte)'0', (byte)CmdByte.ETX, (byte)'t' };
                    this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetAntennaMux, autoScan, antenna));
                }
            }
        }

        #endregion Antenna

        #region RF-Power

        /// <summary>
        /// The step the constructor sets right after reading the current power.
        /// </summary>
        const int DEFAULT_POWER = 3;

        /// <summary>
        /// Carries no details. Its answer is parsed by ParseGetRfPowerAnswer, which takes the step
        /// from the eighth character of the message.
        /// </summary>
        public void SendGetRfPowerRequest()
        {
            byte[] request = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'0', (byte)'0', (byte)'2', (byte)CmdByte.ETX, (byte)CmdByte.ETX };
            this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.GetRfPower, null));
        }

        /// <summary>
        /// Steps 1 to 4 each have a fixed frame; any other value queues nothing. The details are
        /// the step as a string and false, which marks a regular set as opposed to the one queued
        /// by OverwriteConfig.
        /// </summary>
        public void SendSetRfPowerRequest(int rfPowerStep)
        {
            if (rfPowerStep == 1)
            {
                byte[] request = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'1', (byte)'0', (byte)'2', (byte)'0', (byte)'0', (byte)'0', (byte)'1', (byte)CmdByte.ETX, (byte)CmdByte.ETX };
                this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetRfPower, "1", false));
            }
            else if (rfPowerStep == 2)
            {
                byte[] request = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'1', (byte)'0', (byte)'2', (byte)'0', (byte)'0', (byte)'0', (byte)'2', (byte)CmdByte.ETX, 0x00 };
                this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetRfPower, "2", false));
            }
            else if (rfPowerStep == 3)
            {
                byte[] request = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'1', (byte)'0', (byte)'2', (byte)'0', (byte)'0', (byte)'0', (byte)'3', (byte)CmdByte.ETX, 0x01 };
                this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetRfPower, "3", false));
            }
            else if (rfPowerStep == 4)
            {
                byte[] request = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'1', (byte)'0', (byte)'2', (byte)'0', (byte)'0', (byte)'0', (byte)'4', (byte)CmdByte.ETX, (byte)CmdByte.ACK };
                this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetRfPower, "4", false));
            }
        }

        /// <summary>
        /// A public, unlocked field read by the antenna frame builder when a request is queued, and
        /// by the sender thread when a power request is dequeued.
        /// </summary>
        public bool ConfigIsOverwritten = false;

        /// <summary>
        /// While the flag is set, the hardware is driven at step 1 but RfPowerStep keeps the user's
        /// step. Regular power requests queued in this state are not sent; the sender only stores
        /// their step and reports success.
        /// </summary>
        public void OverwriteConfig()
        {
            this.ConfigIsOverwritten = true;

            // The details string "1" and true: with the flag set, the sender replaces requestData
            // with the current RfPowerStep, so the confirmation writes back the remembered step
            // instead of 1. For example, with RfPowerStep 3, the reader receives step 1 and
            // RfPowerStep stays 3.
            byte[] request = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'1', (byte)'0', (byte)'2', (byte)'0', (byte)'0', (byte)'0', (byte)'1', (byte)CmdByte.ETX, (byte)CmdByte.ETX };
            this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.SetRfPower, "1", true));
        }

        /// <summary>
        /// The queued request has no frame. The sender builds it from RfPowerStep when the request
        /// is dequeued, so any step stored while the flag was set is the one sent to the reader.
        /// </summary>
        public void RestoreConfig()
        {
            this.ConfigIsOverwritten = false;

            // If the flag is cleared before an OverwriteConfig request is dequeued, the sender
            // drops that request without sending it, because its detail is true while the flag is
            // now false.
            this.AddRequestToQueue(new ScemtecRequest(null, ScemtecRequestType.RestoreRfPower, null));
        }

        #endregion RF-Power
        
        #region GetInventory

        /// <summary>
        /// Anfrage nach Daten vom Karton senden
        /// </summary>
        public void SendCreateGetInventoryRequest()
        {
            // Manual inventories are marked autoScan false; only the scan-cycle thread queues them
            // with true.
            this.SendCreateGetInventoryRequest(false);
        }
        private void SendCreateGetInventoryRequest(bool autoScan)
        {
            // The answer to this frame starts with "6C24" and is handled by Parse6C24Answer.
            byte[] request = { (byte)CmdByte.STX, (byte)'6', (byte)'C', (byte)'2', (byte)'4', (byte)'s', (byte)CmdByte.ETX, 0x01 };
            this.AddRequestToQueue(new ScemtecRequest(request, ScemtecRequestType.CreateGetInventory, autoScan));
        }

        #endregion GetInventory

        #endregion Public SendRequests

        /// <summary>
        /// A null request is ignored. Enqueue and Set happen under the same lock the sender uses
        /// when it finds the queue empty and calls Reset, so a signal for a newly queued item
        /// cannot be cleared.
        /// </summary>
        private void AddRequestToQueue(ScemtecRequest request)
        {
            if (request == null) return;

            lock (this.requestQueueLock)
            {
                this.requestQueue.Enqueue(request);
                this.waitHandle.Set();
            }
        }

        /// <summary>
        /// requestQueueLock guards both the queue and every Set and Reset of waitHandle.
        /// </summary>
        private object requestQueueLock = new object();
        private Queue<ScemtecRequest> requestQueue = new Queue<ScemtecRequest>();
        private object requestLock = new object();

        ManualResetEvent waitHandle;
        /// <summary>
        /// The power step, as a string, that ParseSetRfPowerAnswer writes to RfPowerStep when the
        /// pending set is confirmed; it is written on the sender thread and read on the receive
        /// thread.
        /// </summary>
        string requestData;

        /// <summary>
        /// The manual-reset handle stays signaled while the queue holds items and is reset only
        /// when the queue is found empty, so the loop drains the queue without blocking and sleeps
        /// only when nothing is left. After each write it waits for confirmation before taking the
        /// next request.
        /// </summary>
        public void SendRequestToReader(object obj)
        {
            while (this.IsAlive)
            {
                //Warten bis Event auf gesetzt wird -> warte auf Event das Inhalt in der Message-Queue zum Schreiben ist
                this.waitHandle.WaitOne();

                // A null request after the lock means the queue was empty, and the loop goes back
                // to WaitOne.
                ScemtecRequest request = null;

                lock (this.requestQueueLock)
                {
                    if (this.requestQueue.Count == 0)
                    {
                        request = null;
                        this.waitHandle.Reset();
                    }
                    else
                    {
                        //Elemente in der Port-Warteschlange abarbeiten (FIFO)
                        try
                        {
                            request = this.requestQueue.Dequeue();
                        }
                        catch (System.InvalidOperationException) { request = null; this.waitHandle.Reset(); }
                    }
                }

				//Wenn Port-Write-Queue nicht leer ist -> senden
                if (request != null)
                {
                    // The request type is stored under waitForConfirmationLock before the write,
                    // and the receive handler parses answers under the same lock, so an answer
                    // cannot be matched against a stale type.
                    lock (this.waitForConfirmationLock)
                    {
                        this.WaitForConfirmation = request.RequestType;

                        // Four SetRfPower cases: flag set and detail true sends with the current
                        // step; flag set and detail false is not sent, and only its step is
                        // stored; flag clear and detail true is dropped; flag clear and detail
                        // false sends with the requested step.
                        if (this.WaitForConfirmation == ScemtecRequestType.SetRfPower)
                        {
                            if (this.ConfigIsOverwritten)
                            {
                                if ((bool)request.RequestDetails[1]) 
                                {
                                    this.requestData = this.RfPowerStep.ToString();
                                }
                                else
                                {
                                    // A conversion error leaves RfPowerStep unchanged, but success
                                    // is still reported.
                                    try { this.RfPowerStep = Convert.ToInt32(request.RequestDetails[0] as string); } catch { }
                                    this.OnSetRfPowerSuccessful();
                                    this.WaitForConfirmation = ScemtecRequestType.None;
                                    // Skips the write and the confirmation wait and goes straight
                                    // to the next queued request.
                                    continue; 
                                }
                            }
                            else
                            {
                                if ((bool)request.RequestDetails[1]) 
                                {
                                    // Drops the overwrite frame without any event.
                                    this.WaitForConfirmation = ScemtecRequestType.None;
                                    continue; 
                                }
                                else
                                    this.requestData = request.RequestDetails[0] as string; 
                            }
                        }
                        else if (this.WaitForConfirmation == ScemtecRequestType.RestoreRfPower)
                        {
                            // Both the pending type and the request's own type become SetRfPower,
                            // so the wait loop's comparison stays matched and
                            // ParseSetRfPowerAnswer accepts the answer.
                            this.WaitForConfirmation = ScemtecRequestType.SetRfPower;
                            request.RequestType = ScemtecRequestType.SetRfPower;

                            // If RfPowerStep is outside 1 to 4, no frame is assigned below; the
                            // write then throws, and the catch reports a failed power set.
                            this.requestData = RfPowerStep.ToString();

                            if (this.RfPowerStep == 1)
                            {
                                byte[] cmd = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'1', (byte)'0', (byte)'2', (byte)'0', (byte)'0', (byte)'0', (byte)'1', (byte)CmdByte.ETX, (byte)CmdByte.ETX };
                                request.Request = cmd;
                            }
                            else if (this.RfPowerStep == 2)
                            {
                                byte[] cmd = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'1', (byte)'0', (byte)'2', (byte)'0', (byte)'0', (byte)'0', (byte)'2', (byte)CmdByte.ETX, 0x00 };
                                request.Request = cmd;
                            }
                            else if (this.RfPowerStep == 3)
                            {
                                byte[] cmd = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'1', (byte)'0', (byte)'2', (byte)'0', (byte)'0', (byte)'0', (byte)'3', (byte)CmdByte.ETX, 0x01 };
                                request.Request = cmd;
                            }
                            else if (this.RfPowerStep == 4)
                            {
                                byte[] cmd = { (byte)CmdByte.STX, (byte)'1', (byte)'0', (byte)'1', (byte)'1', (byte)'0', (byte)'2', (byte)'0', (byte)'0', (byte)'0', (byte)'4', (byte)CmdByte.ETX, (byte)CmdByte.ACK };
                                request.Request = cmd;
                            }
                        }
                        else if (this.WaitForConfirmation == ScemtecRequestType.SetAntennaMux)
                        {
                            // Copied at send time so that the parsers and TriggerWriteTimeout know
                            // whether the outstanding switch belongs to the scan cycle and which
                            // antenna was requested.
                            this.IsAutoScanCmd = (bool)request.RequestDetails[0];
                            this.LastAntennaSetCmd = (int)request.RequestDetails[1];
                        }
                        else if (this.WaitForConfirmation == ScemtecRequestType.CreateGetInventory)
                        {
                            // Only the mode is copied; LastAntennaSetCmd keeps the antenna of the
                            // last switch.
                            this.IsAutoScanCmd = (bool)request.RequestDetails[0];
                        }
                    }

                    try
                    {
                        string requestDebug = "";
                        for (int i = 0; i < (request.Request as byte[]).Length; i++) { requestDebug = requestDebug + " - " + (request.Request as byte[])[i]; }

                        // If the write throws, TriggerWriteTimeout reports the failure for the
                        // type stored above, and the loop moves on to the next request.
                        this.MySerialPort.Write((request.Request as byte[]), 0, (request.Request as byte[]).Length);
                    }
                    catch { this.TriggerWriteTimeout(); this.WaitForConfirmation = ScemtecRequestType.None; continue; }

                    // REQUESTTIMEOUT passes with about TIMEOUT_WAIT milliseconds of sleep each, so
                    // 10000 passes of Sleep(1) wait at least about ten seconds before giving up.
                    int timeout = ScemtecReader.REQUESTTIMEOUT;

                    while (true)
                    {
                        lock (this.waitForConfirmationLock)
                        {
                            // A parser, or the NAK or SYN handling, sets WaitForConfirmation to
                            // None, which ends the wait and lets the next request be taken.
                            if (this.WaitForConfirmation != request.RequestType) { break; }

                            timeout--;

                            // On timeout the failure is reported while the pending type is still
                            // set, so TriggerWriteTimeout can pick the right event before the type
                            // is cleared.
                            if (timeout == 0)
                            {
                                this.TriggerWriteTimeout();
                                this.WaitForConfirmation = ScemtecRequestType.None;
                                break;
                            }
                        }

                        // Sleeps outside the lock so the receive handler can take
                        // waitForConfirmationLock between checks.
                        Thread.Sleep(ScemtecReader.TIMEOUT_WAIT);
                    }
                }
            }
        }

        /// <summary>
        /// Reports a failure for the type in WaitForConfirmation. It is called by the sender on a
        /// write error or timeout, and by the receive handler on NAK or SYN, both while holding
        /// waitForConfirmationLock. A GetRfPower failure raises nothing.
        /// </summary>
        public void TriggerWriteTimeout()
        {
            switch (WaitForConfirmation)
            {
                // Clearing waitingOnLastScanCycle while lastScanCycleRequestSuccess stays false
                // lets the scan thread move on. The manual failure event is raised only for
                // commands that are neither scan-cycle nor antenna-scan commands.
                case ScemtecRequestType.CreateGetInventory: { lock (this.scanCycleLock) { this.waitingOnLastScanCycle = false; } if (!this.IsAutoScanCmd && !this.IsAntennaScan) { this.OnGetInventoryFailed(); } break; }
                // After a failed scan-cycle switch, the scan thread tries the antenna after
                // LastAntennaSetCmd.
                case ScemtecRequestType.SetAntennaMux: { lock (this.scanCycleLock) { this.waitingOnLastScanCycle = false; } if (!this.IsAutoScanCmd) { this.OnSetAntennaFailed(); } break; }
                // A restore request was converted to SetRfPower before sending, so its failure
                // also ends up here.
                case ScemtecRequestType.SetRfPower: { this.OnSetRfPowerFailed(); break; }
                case ScemtecRequestType.RestoreAntennaMux: break;
                case ScemtecRequestType.GetRfPower: break;
            }
        }

        object waitForConfirmationLock = new object();
        ScemtecRequestType waitForConfirmation = ScemtecRequestType.None;
        
        /// <summary>
        /// The one slot for the outstanding command, shared by the sender and the receive handler;
        /// None means nothing is awaited.
        /// </summary>
        private ScemtecRequestType WaitForConfirmation
        {
            get
            {
                ScemtecRequestType type;
                lock (this.waitForConfirmationLock) { type = this.waitForConfirmation; }
                return type;
            }

            set
            {
                lock (this.waitForConfirmationLock) { this.waitForConfirmation = value; }
            }
        }

        #endregion Send Requests to Scemtec

        #region Receive and Parse Responses from Scemtec

        /// <summary>
        /// Receive responses from Scemtec reader
        /// If a response is complete it gets parsed
        /// </summary>
        List<byte> receivedData = new List<byte>();
        /// <summary>
        /// Runs on the serial port's event thread. It appends the new bytes to receivedData and
        /// scans the buffer for complete ACK or SYN frames and for NAK bytes. A handled frame is
        /// cut from the front of the buffer, and scanning restarts at index 0. Any exception is
        /// swallowed.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // The buffer is also the lock object, so overlapping DataReceived calls work on it one
            // after another.
            lock (this.receivedData)
            {
                try
                {
                    while (mySerialPort.BytesToRead > 0)
                    {
                        byte[] serialData = new byte[MySerialPort.BytesToRead];
                        MySerialPort.Read(serialData, 0, serialData.Length);
                        receivedData.AddRange(serialData);

                        lock(this.waitForConfirmationLock)
                        { 
                            // Answer parsing runs under waitForConfirmationLock, so the sender
                            // cannot time out the command while its answer is being handled.
                            for (int i = 0; i < this.receivedData.Count; i++)
                            {
                                if (this.receivedData[i] == (byte)CmdByte.ACK)
                                {
                                    // At least five bytes must follow the ACK, and the second must
                                    // be STX, before the frame is examined; shorter data waits for
                                    // the next DataReceived call.
                                    if (i < this.receivedData.Count - 5 && this.receivedData[i + 1] == (byte)CmdByte.STX)
                                    {
                                        //Check if ETX Byte is available
                                        bool etxByteAvail = false;
                                        int packetLength = 0;
                                        // The search stops one byte before the end, so an ETX
                                        // counts only when the byte after it has also arrived;
                                        // that byte is removed together with the frame.
                                        for (int j = i + 2; j < this.receivedData.Count - 1; j++)
                                        {
                                            if (this.receivedData[j] == (byte)CmdByte.ETX)
                                            {
                                                etxByteAvail = true;
                                                packetLength = j;
                                                break;
                                            }
                                        }

                                        if (etxByteAvail)
                                        {
                                            string message = "";
                                            // The message is the text between STX and ETX. For
                                            // example, the buffer ACK, STX, '1', '0', '1', '1',
                                            // ETX, x yields "1011", with packetLength 6.
                                            for (int j = i + 2; j < packetLength; j++)
                                            {
                                                try { message += Convert.ToChar(this.receivedData[j]); } catch { }
                                            }

                                            // Dispatch is by the first four characters. An answer
                                            // with any other prefix is removed but not handled, so
                                            // the pending command stays open until the sender's
                                            // countdown ends.
                                            if (message.StartsWith("6C24"))
                                            {
                                                this.Parse6C24Answer(message);
                                            }
                                            else if (message.StartsWith("200D"))
                                            {
                                                this.Parse200DAnswer(message);
                                            }
                                            else if (message.StartsWith("1010"))
                                            {
                                                this.ParseGetRfPowerAnswer(message);
                                            }
                                            else if (message.StartsWith("1011"))
                                            {
                                                this.ParseSetRfPowerAnswer(message);
                                            }

                                            // Removes everything from index 0 through the byte
                                            // after ETX, including any bytes that came before the
                                            // ACK; in the example above, 6 + 2 = 8 bytes. Setting
                                            // i to -1 restarts the scan at index 0 after the loop
                                            // increment.
                                            receivedData.RemoveRange(0, packetLength + 2);
                                            i = -1;
                                        }
                                    }
                                }
                                else if (this.receivedData[i] == (byte)CmdByte.SYN)
                                {
                                    // A SYN frame is detected with the same rules as an ACK frame,
                                    // but its content is not parsed: it is treated as a failure of
                                    // the pending command.
                                    if (i < this.receivedData.Count - 5 && this.receivedData[i + 1] == (byte)CmdByte.STX)
                                    {
                                        //Check if ETX Byte is available
                                        bool etxByteAvail = false;
                                        int packetLength = 0;
                                        for (int j = i + 2; j < this.receivedData.Count - 1; j++)
                                        {
                                            if (this.receivedData[j] == (byte)CmdByte.ETX)
                                            {
                                                etxByteAvail = true;
                                                packetLength = j;
                                                break;
                                            }
                                        }

                                        if (etxByteAvail)
                                        {
                                            this.TriggerWriteTimeout();
                                            this.WaitForConfirmation = ScemtecRequestType.None;
                                            receivedData.RemoveRange(0, packetLength + 2);
                                            i = -1;
                                        }
                                    }
                                }
                                else if (this.receivedData[i] == (byte)CmdByte.NAK)
                                {
                                    // A NAK fails the pending command at once. The first buffered
                                    // byte is removed and the buffer is scanned again from the
                                    // start.
                                    this.TriggerWriteTimeout();
                                    this.WaitForConfirmation = ScemtecRequestType.None;
                                    receivedData.RemoveRange(0, 1);
                                    i = -1;
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        #endregion Receive and Parse Responses from Scemtec

        #region Cycle Stats

        /// <summary>
        /// An scan cycle can consist of multiple antenna cycles. 
        /// If the lastAntennaWithChange equals the currently selected antenna and there were no new
        /// tags in this antenna cycle the scan cycle is finished (CycleWithoutNewTags = true).
        /// If the currently selected antenna number doesn't equal the antenna numberwhere antenna
        /// changed during this scan cycle the lastAntennaWithChange is set to the antenna number 
        /// of the last antenna cycle.
        /// </summary>

        bool cycleWithoutNewTags = false;
        /// <summary>
        /// 0 means no antenna has been recorded yet in this scan cycle; Parse6C24Answer then
        /// replaces it with the current antenna.
        /// </summary>
        int lastAntennaWithChange = 0;

        object cycleStatsLock = new object();

        /// <summary>
        /// Raises ScanCycleStateChanged only when the value flips, while cycleStatsLock is held.
        /// </summary>
        public bool CycleWithoutNewTags
        {
            get 
            {
                bool cyWNT; 
                lock(this.cycleStatsLock) { cyWNT = this.cycleWithoutNewTags; } 
                return cyWNT; 
            }

            private set
            {
                lock (this.cycleStatsLock) 
                {
                    if (this.cycleWithoutNewTags != value)
                    {
                        this.cycleWithoutNewTags = value;
                        this.OnScanCycleStateChanged();
                    }
                }
            }
        }

        /// <summary>
        /// The setter only writes when the value differs and raises no event.
        /// </summary>
        private int LastAntennaWithChange
        {
            get
            {
                int antenna;
                lock (this.cycleStatsLock) { antenna = this.lastAntennaWithChange; }
                return antenna;
            }

            set
            {
                lock (this.cycleStatsLock)
                {
                    if (this.lastAntennaWithChange != value)
                    {
                        this.lastAntennaWithChange = value;
                    }
                }
            }
        }

        /// <summary>
        /// The property setters take cycleStatsLock again, which works because Monitor locks are
        /// reentrant; holding it across both writes keeps readers from seeing one field reset
        /// without the other.
        /// </summary>
        public void ResetScanCycleStats()
        {
            lock (this.cycleStatsLock)
            {
                this.LastAntennaWithChange = 0;
                this.CycleWithoutNewTags = false;
            }
        }

        #endregion Cycle Stats

        /// <summary>
        /// Handles an inventory answer: it reads the tag count, adds each UID to the tag list,
        /// updates the scan-cycle statistics, marks a pending scan-cycle inventory as done, and
        /// clears WaitForConfirmation. It does not check which command is pending.
        /// </summary>
        private void Parse6C24Answer(string message)
        {
            // Returning early here, or on a bad count below, leaves WaitForConfirmation set, so
            // the sender waits until its countdown ends.
            if (message.Length < 10) return;

            //Anzahl der erkannten Tags ermitteln
            int tagCount = 0;
            // Characters 6 to 9 are the tag count in hex; for example, "000A" gives 10. The count
            // is only reported and does not bound the record loop below.
            try { tagCount = int.Parse(message.Substring(6, 4), System.Globalization.NumberStyles.HexNumber); }
            catch { return; }

            //Liste aller Tag Informationen durchgehen
            string uid;
            bool foundAtLeastOne = false;
            // Records are 16 characters long, starting at index 10; a partial record at the end is
            // skipped.
            for (int rfidDataStart = 10; rfidDataStart <= (message.Length - 16); rfidDataStart += 16)
            {
                uid = "";

                //RFID-UID reversieren
                for (int i = rfidDataStart + 14; i >= rfidDataStart; i-=2)
                {
                    // The UID is rebuilt by taking the two-character pairs from last to first; for
                    // example, "0102030405060708" becomes "0807060504030201".
                    uid += message.Substring(i, 2);
                }

                // Returns true only for a UID not already in the list, and only such a tag counts
                // as a change for the cycle statistics.
                if (this.AddRfidTag(uid, -1, -1, Convert.ToInt16(this.SelectedAntenna), null, int.MinValue, null))
                {
                    foundAtLeastOne = true;

                    lock (this.cycleStatsLock)
                    {
                        this.LastAntennaWithChange = this.SelectedAntenna;
                        this.CycleWithoutNewTags = false;
                    }
                }
            }

            // A scan cycle is complete when the antenna that last found new tags is reached again
            // with nothing new. For example, with four antennas: antenna 2 finds a new tag,
            // antennas 3, 4 and 1 find none, and antenna 2 finds none again, so
            // CycleWithoutNewTags becomes true.
            lock (this.cycleStatsLock)
            {
                if (!foundAtLeastOne) 
                { 
                    if (this.lastAntennaWithChange == this.SelectedAntenna)
                    {
                        this.CycleWithoutNewTags = true;
                    }
                }

                // The reference antenna restarts at the current antenna when none is recorded,
                // when it lies beyond AntennaCount, or when the answer came from a manual command.
                if (this.LastAntennaWithChange == 0 || this.LastAntennaWithChange > this.AntennaCount || !this.IsAutoScanCmd)
                {
                    this.LastAntennaWithChange = this.SelectedAntenna;
                }

                lock (this.antennaArrayLock)
                {
                    if (this.UseAntennaSelectionArray)
                    {
                        // If the reference antenna is deselected, the field is cleared to 0, and
                        // the next answer replaces it with the current antenna through the check
                        // above.
                        if (!this.antennaSelectionArray[this.lastAntennaWithChange - 1])
                        {
                            this.lastAntennaWithChange = 0;
                        }
                    }
                }
            }

            // The scan thread is released only when the pending scan-cycle step is an inventory
            // and this answer belongs to a scan-cycle command.
            lock (this.scanCycleLock)
            {
                if (this.IsAutoScanCmd)
                {
                    if (this.lastScanCycleRequest == ScemtecRequestType.CreateGetInventory)
                    {
                        this.lastScanCycleRequestSuccess = true;
                        this.waitingOnLastScanCycle = false;
                    }
                }
            }

            // Manual inventories report success here; scan-cycle and antenna-scan inventories do
            // not raise this event.
            if (!this.IsAutoScanCmd && !this.IsAntennaScan)
            {
                this.OnGetInventorySuccessful();
            }

            // Raised for every answer that gets this far, in every mode.
            this.OnInventoryTagsReceivedCount(new IntegerEventArgs(tagCount));

            this.WaitForConfirmation = ScemtecRequestType.None;
        }

        /// <summary>
        /// Handles an antenna-switch answer only while a switch is pending; otherwise it does
        /// nothing. The antenna is taken from LastAntennaSetCmd, not from the message.
        /// </summary>
        private void Parse200DAnswer(string message)
        {
            if (this.WaitForConfirmation == ScemtecRequestType.SetAntennaMux)
            {
                lock (this.scanCycleLock)
                {
                    if (this.IsAutoScanCmd)
                    {
                        if (this.lastScanCycleRequest == ScemtecRequestType.SetAntennaMux)
                        {
                            this.lastScanCycleRequestSuccess = true;
                            this.waitingOnLastScanCycle = false;
                        }
                    }

                    // After a manual switch, the reference antenna for cycle tracking restarts at
                    // the antenna just switched to.
                    if (!this.isAutoScanCmd)
                    {
                        this.LastAntennaWithChange = this.LastAntennaSetCmd;
                    }
                }

                // Raises changedAntenna if the number differs from the previous one.
                this.SelectedAntenna = this.LastAntennaSetCmd;

                if (!this.IsAutoScanCmd)
                {
                    this.OnSetAntennaSuccessful();
                }

                this.WaitForConfirmation = ScemtecRequestType.None;
            }
		}

        /// <summary>
        /// The answer content is ignored; the new step comes from requestData, which the sender
        /// stored when the request was sent. It is handled only while a power set is pending.
        /// </summary>
        private void ParseSetRfPowerAnswer(string message)
        {
            if (this.WaitForConfirmation == ScemtecRequestType.SetRfPower)
            {
                // An unparsable requestData leaves RfPowerStep unchanged, but success is still
                // reported.
                try { this.RfPowerStep = Convert.ToInt32(this.requestData); }
                catch { }

                this.OnSetRfPowerSuccessful();
                this.WaitForConfirmation = ScemtecRequestType.None;
            }
		}

        /// <summary>
        /// The step is read from the eighth character; for a message like "1010xxx3" the step is 3,
        /// and a non-digit there gives step 0. Any other length is ignored and leaves the command
        /// pending.
        /// </summary>
        private void ParseGetRfPowerAnswer(string message)
        {
            if (message.Length != 8) return;

			try { this.RfPowerStep = Convert.ToInt32(message.Substring(7, 1)); }
			catch { this.RfPowerStep = 0;}

			// Clears the pending slot without checking that a power read was the command awaited.
			this.WaitForConfirmation = ScemtecRequestType.None;
        }

        #region Send Scan Cycle Commands

        /// <summary>
        /// Handshake between the scan thread and the parsers, all guarded by scanCycleLock: the
        /// kind of the last scan-cycle command, whether its answer arrived, and whether the thread
        /// is still waiting for it.
        /// </summary>
        bool lastScanCycleRequestSuccess = false;
        ScemtecRequestType lastScanCycleRequest;
        bool waitingOnLastScanCycle = false;
        object scanCycleLock = new object();

        /// <summary>
        /// The antenna of the switch request most recently handed to the port, copied by the sender
        /// at send time.
        /// </summary>
        int lastAntennaSetCmd = 0;
        object lastAntennaSetCmdLock = new object();

        private int LastAntennaSetCmd
        {
            get
            {
                int antenna;
                lock (this.lastAntennaSetCmdLock) { antenna = this.lastAntennaSetCmd; }
                return antenna;
            }

            set
            {
                lock (this.lastAntennaSetCmdLock) { this.lastAntennaSetCmd = value; }
            }
        }

        /// <summary>
        /// Whether the command being sent belongs to the scan cycle, copied by the sender at send
        /// time and read by the parsers and TriggerWriteTimeout.
        /// </summary>
        bool isAutoScanCmd = false;
        object isAutoScanCmdLock = new object();

        private bool IsAutoScanCmd
        {
            get
            {
                bool isAutoScanCmd;
                lock (this.isAutoScanCmdLock) { isAutoScanCmd = this.isAutoScanCmd; }
                return isAutoScanCmd;
            }

            set
            {
                lock (this.isAutoScanCmdLock) { this.isAutoScanCmd = value; }
            }
        }

        /// <summary>
        /// Runs for the lifetime of the reader on its own thread. Each pass reads the mode flags
        /// and, once the previous scan-cycle command has been answered or has failed, queues the
        /// next one. It then sleeps for a time that depends on what it did.
        /// </summary>
        public void SendNextScanCycleCommand(object obj)
        {
            // The first switch to antenna 1 is marked as a scan-cycle command, with waiting set,
            // so no further scan command is queued until it is answered or fails.
            lock (this.scanCycleLock)
            {
                this.lastScanCycleRequestSuccess = false;
                this.lastScanCycleRequest = ScemtecRequestType.SetAntennaMux;
                this.waitingOnLastScanCycle = true;
                this.SendSetAntennaMuxRequest(true, 1);
            }

            Thread.Sleep(1);

            while (this.IsAlive)
            {
                short nextScanCmd = 0;

                // If neither mode is on, the thread idles in 100 ms steps. With antenna scan only,
                // it repeats inventories on the current antenna.
                if (!this.IsAutoScan)
                {
                    if (!this.IsAntennaScan)
                    {
                        Thread.Sleep(100);
                    }
                    else
                    {
                        // The sleeps in this branch happen while scanCycleLock is held, so a
                        // parser that needs that lock waits up to that long.
                        lock (this.scanCycleLock)
                        {
                            if (!this.waitingOnLastScanCycle)
                            {
                                Trace.WriteLine("SEND SCAN");

                                this.lastScanCycleRequestSuccess = false;
                                this.lastScanCycleRequest = ScemtecRequestType.CreateGetInventory;
                                this.waitingOnLastScanCycle = true;
                                this.SendCreateGetInventoryRequest(true);

                                // 50 ms pause after queuing an inventory.
                                Thread.Sleep(TIMEOUT_SCAN);
                            }
                            else
                            {
                                Thread.Sleep(TIMEOUT_WAIT);
                            }
                        }
                    }
                }
                else
                {
                    // Autoscan state machine: after a confirmed switch, an inventory is sent;
                    // after a failed switch, the antenna after LastAntennaSetCmd is tried; after
                    // an inventory, whether answered or failed, the antenna after SelectedAntenna
                    // is selected.
                    lock (this.scanCycleLock)
                    {
                        if (!this.waitingOnLastScanCycle)
                        {
                            if (this.lastScanCycleRequest == ScemtecRequestType.SetAntennaMux)
                            {
                                //Last Antenna Change returned successfully
                                if (this.lastScanCycleRequestSuccess)
                                {
                                    Trace.WriteLine("SEND SCAN");

                                    this.lastScanCycleRequestSuccess = false;
                                    this.lastScanCycleRequest = ScemtecRequestType.CreateGetInventory;
                                    this.waitingOnLastScanCycle = true;
                                    this.SendCreateGetInventoryRequest(true);

                                    nextScanCmd = 2;
                                }
                                // Last Antenna Change was not successful
                                else
                                {
                                    this.lastScanCycleRequestSuccess = false;
                                    this.lastScanCycleRequest = ScemtecRequestType.SetAntennaMux;
                                    this.waitingOnLastScanCycle = true;

                                    // GetNextAntenna is called twice, once for the trace and once
                                    // for the request, and both calls give the same result because
                                    // only the selection array can change it in between.
                                    Trace.WriteLine("SET ANT TO " + GetNextAntenna(this.LastAntennaSetCmd));

                                    this.SendSetAntennaMuxRequest(true, GetNextAntenna(this.LastAntennaSetCmd));

                                    nextScanCmd = 1;
                                }
                            }
                            //Last Scan Cycle was success full
                            else
                            {
                                // This branch also runs after a failed inventory, because
                                // lastScanCycleRequest is still CreateGetInventory.
                                this.lastScanCycleRequestSuccess = false;
                                this.lastScanCycleRequest = ScemtecRequestType.SetAntennaMux;
                                this.waitingOnLastScanCycle = true;

                                Trace.WriteLine("SET ANT TO " + GetNextAntenna(this.SelectedAntenna));

                                this.SendSetAntennaMuxRequest(true, GetNextAntenna(this.SelectedAntenna));

                                nextScanCmd = 1;
                            }
                        }
                        else
                        {
                            // The previous command is still unanswered, so nothing is queued on
                            // this pass.
                            nextScanCmd = 3;
                        }
                    }

                    // 1 means a switch was queued and 3 means still waiting, both 1 ms; 2 means an
                    // inventory was queued, 50 ms.
                    if (nextScanCmd == 1)
                    {
                        Thread.Sleep(TIMEOUT_WAIT);
                    }
                    else if (nextScanCmd == 2)
                    {
                        Thread.Sleep(TIMEOUT_SCAN);
                    }
                    else if (nextScanCmd == 3)
                    {
                        Thread.Sleep(TIMEOUT_WAIT);
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the antenna that follows the given one. With the selection array, it searches
        /// the four entries circularly, starting after the given antenna and ending with that
        /// antenna itself, and returns 1 if none is selected. Otherwise it counts up and wraps
        /// above AntennaCount, for example 4 becomes 1 with four antennas.
        /// </summary>
        private int GetNextAntenna(int antenna)
        {
            lock (this.antennaArrayLock)
            {
                if (this.UseAntennaSelectionArray)
                {
                    // Example: antenna 2 with the entries true, false, false, true gives current
                    // 1. Then i = 1 checks index 2 (false) and i = 2 checks index 3 (true), so
                    // antenna 4 is returned. An input of 0 gives current -1, so the search starts
                    // at index 0.
                    int current = antenna-1;
                    int next = 1;

                    // In array mode AntennaCount is not consulted; all four entries take part.
                    for (int i = 1; i <= DEFAULT_ANTENNA_COUNT; i++)
                    {
                        next = (current + i) % DEFAULT_ANTENNA_COUNT;

                        if (this.antennaSelectionArray[next])
                        {
                            return (next + 1);
                        }
                    }

                    return 1;
                }
                else
                {
                    antenna++;

                    if (antenna > this.AntennaCount)
                    {
                        return 1;
                    }
                }

                return antenna;
            }
        }

        #endregion Send Scan Cycle Commands

        #region Tags and TagList

        /// <summary>
        /// The list object doubles as the lock for every tag-list and demo-mode operation; the list
        /// itself is only cleared in place.
        /// </summary>
        List<RfidTag> tagList = new List<RfidTag>();

        private List<RfidTag> TagList
        {
            get
            {
                List<RfidTag> list;
                lock (this.tagList) { list = this.tagList; }
                return list;
            }

            set
            {
                lock (this.tagList) { this.tagList = value; }
            }
        }

        /// <summary>
        /// Matches by UID with a linear search. For a known UID, the antenna reading is merged,
        /// TagUpdated is raised if AddAntenna reports a change, and false is returned. An unknown
        /// UID is added, raising TagAdded, and true is returned.
        /// </summary>
        private bool AddRfidTag(string uid, short rssiValue1, short rssiValue2, short antennaNumber, string tagMemory, int blockCount, string type)
        {
            RfidAntenna newRfidAntenna = new RfidAntenna(antennaNumber, rssiValue1, rssiValue2);

            lock (this.tagList)
            {
                for (int i = 0; i < this.TagList.Count; i++)
                {
                    if (this.TagList[i].Uid == uid)
                    {
                        if (this.TagList[i].AddAntenna(newRfidAntenna))
                        {
                            this.OnTagChanged(new TagChangedEventArgs(TagListAction.TagUpdated, this.TagList[i].Clone() as RfidTag));
                        }

                        // A known UID returns false even when its antenna data changed, so only
                        // brand-new tags count as changes for the scan-cycle statistics.
                        return false;
                    }
                }
                
                // A null type is stored as an empty string.
                RfidTag newRfidTag = new RfidTag(
                    uid, 
                    newRfidAntenna, 
                    tagMemory, 
                    blockCount,
                    type == null ? "" : type,
                    0);
                // Events carry the result of Clone(), not the list entry itself.
                this.TagList.Add(newRfidTag);

                this.OnTagChanged(new TagChangedEventArgs(TagListAction.TagAdded, newRfidTag.Clone() as RfidTag));
            }

            return true;
        }

         #endregion Tags and TagList

        #region DemoMode

        /// <summary>
        /// While DemoMode is true and ShowTags is false, OnTagChanged drops tag events; both flags
        /// share demoModeLock.
        /// </summary>
        bool demoMode = false;
        object demoModeLock = new object();

        public bool DemoMode
        {
            get
            {
                bool _demoMode;
                lock (this.demoModeLock) { _demoMode = this.demoMode; }
                return _demoMode;
            }
            set
            {
                lock (this.demoModeLock) { this.demoMode = value; }
            }
        }

        bool showTags = false;

        public bool ShowTags
        {
            get
            {
                bool _showTags;
                lock (this.demoModeLock) { _showTags = this.showTags; }
                return _showTags;
            }
            set
            {
                lock (this.demoModeLock) { this.showTags = value; }
            }
        }

        /// <summary>
        ///  Start "Show Tag"-mode to just show uids
        /// </summary>
        public void StartHoldTagMode()
        {
            // Entering hold-tag mode hides the current tags on the GUI without clearing the list.
            // Later tag events are held back until StartDemo sets ShowTags. Like AddRfidTag, the
            // demo methods lock tagList before demoModeLock, so the two never wait on each other.
            lock (this.tagList)
            lock (this.demoModeLock)
            {
                // Entering twice is ignored, so the removals are not sent a second time.
                if (this.DemoMode) return;

                this.DemoMode = true;
                this.ShowTags = false;

                // OnTagChangedDemo ignores the demo flags, so these removals reach the GUI even
                // though ShowTags was just cleared.
                HoldTagModeSendRequests(false);
            }
        }

        /// <summary>
        /// Leaving hold-tag mode removes every tag from the GUI and then clears the list, so tags
        /// found afterwards are reported as new.
        /// </summary>
        public void StopHoldTagMode()
        {
            lock (this.tagList)
            lock (this.demoModeLock)
            {
                if (!this.DemoMode) return;

                this.DemoMode = false;
                this.ShowTags = false;

                // Taking tagList again is reentrant; the removals and the clear happen with no tag
                // added in between.
                lock (this.tagList)
                {
                    HoldTagModeSendRequests(false);

                    this.tagList.Clear();
                }
            }
        }

        /// <summary>
        /// Sends TagAdded (added true) or TagRemoved (added false) for every tag in the list
        /// through OnTagChangedDemo, which ignores the demo flags.
        /// </summary>
        private void HoldTagModeSendRequests(bool added)
        {
            lock (this.tagList)
            {
                if (added)
                {
                    foreach (RfidTag rfidTag in this.tagList)
                    {
                        this.OnTagChangedDemo(new TagChangedEventArgs(TagListAction.TagAdded, rfidTag.Clone() as RfidTag));
                    }
                }
                else
                {
                    foreach (RfidTag rfidTag in this.tagList)
                    {
                        this.OnTagChangedDemo(new TagChangedEventArgs(TagListAction.TagRemoved, rfidTag.Clone() as RfidTag));
                    }
                }
            }
        }

        /// <summary>
        /// Start "Show Tag"-mode to show all the tag information
        /// </summary>
        public void StartDemo()
        {
            // Only works in demo mode: it lets tag events through again and replays every tag held
            // in the list as added.
            lock (this.tagList)
            lock (this.demoModeLock)
            {
                // The fields are used directly here because demoModeLock is already held.
                if (!this.demoMode) return;

                this.showTags = true;

                HoldTagModeSendRequests(true);
            }
        }

        /// <summary>
        /// Hides the tags again but keeps both demo mode and the list, so a later StartDemo can
        /// replay them.
        /// </summary>
        public void StopDemo()
        {
            lock (this.tagList)
            lock (this.demoModeLock)
            {
                if (!this.demoMode) return;

                this.showTags = false;

                HoldTagModeSendRequests(false);
            }
        }

        /// <summary>
        /// Works in any mode: it posts a removal for every tag and then empties the list.
        /// </summary>
        public void HoldTagModeRemoveAllTags()
        {
            lock (this.tagList)
            {
                HoldTagModeSendRequests(false);

                this.tagList.Clear();
            }
        }

        #endregion DemoMode

        #region ReaderType and Serial

        /// <summary>
        /// Set once by the constructor; all access goes through readerTypeLock.
        /// </summary>
        string readerType;
        object readerTypeLock = new object();

        public string ReaderType
        {
            get
            {
                string type;
                lock (this.readerTypeLock) { type = this.readerType; }
                return type;
            }

            private set
            {
                lock (this.readerTypeLock) { this.readerType = value; }
            }
        }

        /// <summary>
        /// Set once by the constructor; all access goes through serialNumberLock.
        /// </summary>
        string serialNumber;
        object serialNumberLock = new object();

        public string SerialNumber
        {
            get
            {
                string serialNum;
                lock (this.serialNumberLock) { serialNum = this.serialNumber; }
                return serialNum;
            }

            private set
            {
                lock (this.serialNumberLock) { this.serialNumber = value; }
            }
        }

        #endregion ReaderType and Serial

        #region Enums, Constants and Variables

        /// <summary>
		/// Enumeration für die verwendeten Control-Bytes.
		/// </summary>
        public enum CmdByte
        {
            /// <summary>
            /// Start of Text
            /// </summary>
            STX = 0x02,
            /// <summary>
            /// End of Text in Block
            /// </summary>
            ETX = 0x03,

            /// <summary>
            /// Command granted
            /// </summary>
            ACK = 0x06,
            /// <summary>
            /// Command not granted
            /// </summary>
            NAK = 0x15,
            /// <summary>
            /// Synchronisation
            /// </summary>
            SYN = 0x16,
            
            /// <summary>
            /// Escape (all bytes after escape should be interpreted as literal values and will not receive their command meaning.
            /// </summary>
            ESC = 0x1B
        }

        /// <summary>
		/// Timeout frequency for pending commands
		/// </summary>
        const int REQUESTTIMEOUT = 10000;

        const int TIMEOUT_ANTENNA = 1;
        /// <summary>
        /// TIMEOUT_SCAN is the pause in milliseconds after the scan thread queues an inventory;
        /// TIMEOUT_WAIT is the polling interval of the scan thread and the confirmation wait.
        /// </summary>
        const int TIMEOUT_SCAN = 50;
        const int TIMEOUT_WAIT = 1;

        /// <summary>
        /// Post is asynchronous, so handlers run later on the GUI thread and never on the serial or
        /// worker threads.
        /// </summary>
        SynchronizationContext guiSynchContext;

        public object objRef;

        #endregion Enums, Constants and Variables

        #region Events

        /// <summary>
        /// Raised for added, updated and removed tags.
        /// </summary>
        public event TagChangedEventHandler tagChanged;

        /// <summary>
		/// OnChanged ausführen wenn ein Ereignis "abgefeuert" wird
		/// Das Ereignis wird über den Synchronisierungskontext in den Main-Thread
		/// übergeben (damit die Informationen aktualisiert werden können)
		/// </summary>
        protected virtual void OnTagChanged(TagChangedEventArgs e)
        {
            // Holding demoModeLock while posting keeps a concurrent demo switch from changing the
            // flags between the check and the Post.
            lock (this.demoModeLock)
            {
                if (this.demoMode && !this.showTags) return;

                if (this.tagChanged != null)
                {
                    // The lambda reads tagChanged again when it runs on the GUI thread, so a
                    // handler removed after posting is no longer called.
                    this.guiSynchContext.Post(innerArgs => { this.tagChanged?.Invoke(this, e); }, e);
                }
            }
        }

        /// <summary>
        /// Bypasses the demo check; used only for the bulk add and remove passes of demo mode.
        /// </summary>
        protected virtual void OnTagChangedDemo(TagChangedEventArgs e)
        {
            if (this.tagChanged != null)
            {
                this.guiSynchContext.Post(innerArgs => { this.tagChanged?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
		/// dieses Ereignis wird in den Main-Thread übergeben
		/// </summary>
        protected virtual void TriggerEventInGuiContext(EventHandler eventHandler)
        {
            // The delegate passed in is captured when this method is called, so handlers added
            // after the call are not invoked for this event.
            if (eventHandler != null)
            {
                // Handlers always receive EventArgs.Empty.
                this.guiSynchContext.Post(innerArgs => { eventHandler(this, EventArgs.Empty); }, null);
            }
        }

        /// <summary>
        /// Raised on every AntennaCount set.
        /// </summary>
        public event EventHandler updatedAntennaCount;

        protected virtual void OnUpdatedAntennaCount()
        {
            this.TriggerEventInGuiContext(this.updatedAntennaCount);
        }

        /// <summary>
        /// Raised when a power set is confirmed, and also when the sender stores a step without
        /// sending it while the configuration is overwritten.
        /// </summary>
        public event EventHandler setRfPowerSuccessful;

        /// <summary>
		/// Das entsprechende Ereignis löst aus, wenn erfolgreich am HF-Reader die Leistung eingestellt wird.
		/// </summary>
        protected virtual void OnSetRfPowerSuccessful()
        {
            this.TriggerEventInGuiContext(this.setRfPowerSuccessful);
        }

        /// <summary>
        /// Raised when a power set or restore times out, fails to write, or is answered with NAK or
        /// SYN.
        /// </summary>
        public event EventHandler setRfPowerFailed;

        /// <summary>
		/// Das entsprechende Ereignis löst aus, wenn beim Einstellen der Leistung am HF-Reader ein Fehler auftritt.
		/// </summary>
        protected virtual void OnSetRfPowerFailed()
        {
            this.TriggerEventInGuiContext(this.setRfPowerFailed);
        }

        /// <summary>
        /// Raised on every RfPowerStep write: from the read answer, a confirmed set, or a stored
        /// step.
        /// </summary>
        public event EventHandler updatedRfPower;

        /// <summary>
		/// Das entsprechende Ereignis löst aus, wenn eine neue Leistungseinstellung gesetzt worden ist.
		/// </summary>
        protected virtual void OnUpdatedRfPower()
        {
            this.TriggerEventInGuiContext(updatedRfPower);
        }

        /// <summary>
        /// Raised by SelectedAntenna only when a confirmed switch changes the antenna number.
        /// </summary>
        public event IntegerEventHandler changedAntenna;

        protected virtual void OnChangedAntenna(IntegerEventArgs e)
        {
            if (this.changedAntenna != null)
            {
                this.guiSynchContext.Post(innerArgs => { this.changedAntenna?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Carries the tag count reported in each inventory answer, including answers to scan-cycle
        /// inventories.
        /// </summary>
        public event IntegerEventHandler inventoryTagsReceivedCount;

        protected virtual void OnInventoryTagsReceivedCount(IntegerEventArgs e)
        {
            if (this.inventoryTagsReceivedCount != null)
            {
                this.guiSynchContext.Post(innerArgs => { this.inventoryTagsReceivedCount?.Invoke(this, e); }, e);
            }
        }

        /// <summary>
        /// Raised only for confirmed manual switches.
        /// </summary>
        public event EventHandler setAntennaSuccessful;

        protected virtual void OnSetAntennaSuccessful()
        {
            this.TriggerEventInGuiContext(this.setAntennaSuccessful);
        }

        /// <summary>
        /// Raised only for failed manual switches; scan-cycle failures only release the scan
        /// thread.
        /// </summary>
        public event EventHandler setAntennaFailed;

        protected virtual void OnSetAntennaFailed()
        {
            this.TriggerEventInGuiContext(this.setAntennaFailed);
        }

        /// <summary>
        /// Raised only for manual inventories while antenna scan is off.
        /// </summary>
        public event EventHandler getInventorySuccessful;

        protected virtual void OnGetInventorySuccessful()
        {
            this.TriggerEventInGuiContext(this.getInventorySuccessful);
        }

        /// <summary>
        /// Raised under the same conditions as getInventorySuccessful, when the inventory times out
        /// or is refused.
        /// </summary>
        public event EventHandler getInventoryFailed;

        protected virtual void OnGetInventoryFailed()
        {
            this.TriggerEventInGuiContext(this.getInventoryFailed);
        }

        #region ScanCycle

        /// <summary>
        /// Raised whenever CycleWithoutNewTags flips, including on ResetScanCycleStats and whenever
        /// a new tag clears the flag.
        /// </summary>
        public event EventHandler ScanCycleStateChanged;

        protected virtual void OnScanCycleStateChanged()
        {
            this.TriggerEventInGuiContext(this.ScanCycleStateChanged);
        }

        #endregion ScanCycle

        #endregion Events
    }
}
