/*
 * Finds LF readers on serial ports, keeps a list of them, and reports list changes and scan
 * completion through events posted to the SynchronizationContext. ScanOnce or StartAutoScan marks
 * a round active under scanStatusLock and runs ScanPorts on a background thread. ScanPorts starts
 * one ScanOnPort thread per port whose name matches COM\d+. Each ScanOnPort thread probes its
 * port, adds a reader through AddReader when the reply matches a known type, and always ends in
 * ScanFinished. The last port to finish raises scanCompleted, then either starts a new round while
 * auto scan is on or clears portScanIsActive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;

namespace ReaderManagement
{
    public class LFManager
    {
        /// <summary>
        /// Serial settings that InitializePort copies onto every probe port; the timeouts are in
        /// milliseconds.
        /// </summary>
        private int scannerBaudRate = 9600;
        private StopBits scannerStopBits = StopBits.One;
        /// <summary>
        /// Never assigned, so it keeps the default enum value, Parity.None.
        /// </summary>
        private Parity scannerParity;
        private int scannerDataBits = 8;
        private int scannerReadTimeout = 500;
        private int scannerWriteTimeout = 500;


        /// <summary>
        /// Every event is posted through this context so that handlers run on the owning thread
        /// rather than on a scan thread.
        /// </summary>
        private SynchronizationContext context;

        private Manager myManager;
        /// <summary>
        /// Reads and writes go through myManagerLock so scan threads and the owner see a consistent
        /// reference.
        /// </summary>
        public Manager MyManager
        {
            get { lock (myManagerLock) return myManager; }
            set { lock (myManagerLock) myManager = value; }
        }
        private object myManagerLock = new object();

        public event LFReaderListChangedEventHandler LFreaderListChanged;
        public event ScanCompletedEventHandler scanCompleted;

        /// <summary>
        /// True from the moment ScanOnce or StartAutoScan starts a round until a round ends with
        /// auto scan switched off; while it is set, ScanOnce refuses to start.
        /// </summary>
        public bool portScanIsActive;
        /// <summary>
        /// Checked when a round ends: true makes the finishing thread wait one second and scan
        /// again.
        /// </summary>
        private bool autoScanIsActive;
        /// <summary>
        /// The argument the current round was started with, reported as AutomaticScan in
        /// ScanCompletedEventArgs.
        /// </summary>
        private bool isAutoScan;
        /// <summary>
        /// Reset to 0 at the start of each round and raised once for each matching port, then
        /// reported in scanCompleted.
        /// </summary>
        private int newReaderCount;

        /// <summary>
        /// Ports still being probed in the current round; ScanFinished removes each one, and the
        /// round ends when the list is empty.
        /// </summary>
        List<String> portList = new List<string>();

		/// <summary>
		/// scanStatusLock guards the scan flags; scanFinishedLock makes port threads finish one at
		/// a time, so only one of them sees the list become empty.
		/// </summary>
		private object scanStatusLock = new object();
        private object scanFinishedLock = new object();

        //Liste der RfidReader um diese zu suchen und zu erstellen
        private List<RfidReaderTI_LF_MDR2> rfidReaderList = new List<RfidReaderTI_LF_MDR2>();

        //For the whole manager there is a list of reader Types and a List of actual readers
        private List<byte[]> readerTypesList = new List<byte[]>();

        //Constructor: SynchronizationContext is needed for scheduling events in the owning thread/gui.
        public LFManager(SynchronizationContext context, Manager manager)
        {
            //Set synchronization context
            this.context = context;

            MyManager = manager;
            AddDefaultReaderTypesToList();
        }

        private List<ReaderConfig> ReaderConfigList { get; set; }

        //creates reader when appropriate response came...

        private void ScanPorts(Object obj)
        {
            // obj is the bool handed to Thread.Start: false from ScanOnce, true from StartAutoScan
            // and from automatic restarts.
            lock (scanStatusLock)
                isAutoScan = (bool)obj;

            //Portnamen ermitteln
            String[] ports = SerialPort.GetPortNames();
            // A fresh list each round, filled before any port thread can call ScanFinished on it.
            portList = new List<string>();

            newReaderCount = 0;
            //jeden Namen der Portliste hinzufügen
            for (int i = 0; i < ports.Length; i++)
            {
                // ParsePortName cuts the name down to its COM\d+ part, for example "COM12x"
                // becomes "COM12"; names without a match are skipped.
                if (ParsePortName(ref ports[i]))
                {
                    portList.Add(ports[i]);
                    //start thread to scan port...
                    Thread portScanThread = new Thread(ScanOnPort);
                    portScanThread.IsBackground = true;
                    portScanThread.Start(ports[i]);
                    // Yields the rest of the time slice so the new probe thread can start.
                    Thread.Sleep(0);
                }
            }

            // With no COM port, no ScanOnPort thread will call ScanFinished, so completion and
            // the restart decision happen here; a restart runs on a new thread.
            if (portList.Count == 0)
            {
                OnScanCompleted(new ScanCompletedEventArgs(newReaderCount, isAutoScan, true));
                lock (scanStatusLock)
                {
                    if (!autoScanIsActive)
                    {
                        portScanIsActive = false;
                        return;
                    }
                }
                // Waits one second before the next auto-scan round so a machine without ports is
                // not polled continuously.
                Thread.Sleep(1000);
                Thread scanThread = new Thread(ScanPorts);
                scanThread.IsBackground = true;
                scanThread.Start(true);
            }
        }
        
        private void ScanOnPort(Object obj)
        {
            // Each probe thread owns its own SerialPort instance, which is independent of any port
            // held by a reader in rfidReaderList.
            System.IO.Ports.SerialPort sp = new System.IO.Ports.SerialPort();
            InitializePort(sp);
            sp.PortName = (String)obj;

            // Up to three attempts are made; the wait after each write grows by 500 ms, giving
            // 500, 1000 and 1500 ms, so a silent port costs about three seconds plus the open
            // delays.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    //1 (Start), 2 (Length), 0x83 (Sent command)
                    byte[] sendBytes = { 0x01, 0x02, 0x83, 0x03, 0x82 };
                    // The port is opened on each attempt and closed at the end of it; an open or
                    // write failure is ignored and that attempt simply reads nothing.
                    sp.Open();
                    Thread.Sleep(100);
                    sp.Write(sendBytes, 0, 5);
                }
                catch (Exception ex)
                {
                }

                Thread.Sleep(500 + i * 500);

                try
                {
                    //variable length with first two bytes fixed
                    List<byte> bytesRead = new List<byte>();

                    //read everything as we get multiple lines
                    while (sp.BytesToRead > 0)
                    {
                        try
                        {
                            var tmpByte = sp.ReadByte();
                            bytesRead.Add((byte)tmpByte);
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // Only a reply of exactly 11 bytes is examined; bytes 2 to 9 are compared with
                    // each 8-byte entry in readerTypesList.
                    if (bytesRead.Count == 11)
                    {
                        //check for reader type
                        foreach (byte[] readerType in readerTypesList)
                        {
                            bool isReaderType = true;
                            for (int j = 0; j < 8; j++)
                                if (readerType[j] != bytesRead[j + 2])
                                    isReaderType = false;

                            if (isReaderType == true)
                            {
                                try
                                {
                                    // The probe port is closed before the reader is created on the
                                    // same port name.
                                    sp.Close();
                                }
                                catch (Exception ex)
                                {
                                }
                                newReaderCount++;
                                // The matched type entry is passed on as the reader's serial.
                                AddReader(sp.PortName, readerType);

                                // A match ends the attempts early, but the port must still be
                                // reported as finished so the round can complete.
                                ScanFinished(sp.PortName);
                                //Great success! We may have found a reader...
                                return;
                            }
                        }
                    }


                    try
                    {
                        sp.Close();
                    }
                    catch (Exception ex)
                    {
                    }

                }
                catch (Exception ex)
                {
                }
            }
            // Reached when no attempt produced a matching reply.
            ScanFinished(sp.PortName);
        } //scan for reader

        private void ScanFinished(string portName)
        {
            lock (scanFinishedLock)
            {

                for (int i = 0; i < portList.Count; i++)
                {
                    if (portList[i] == portName)
                    {
                        // Removing an entry while the loop is running is harmless here, because a
                        // port name occurs only once per round and the method returns once the
                        // list is empty.
                        portList.Remove(portName);
                        if (portList.Count == 0) //This was the last open port
                        {
                            // Raised once per round by whichever port thread finishes last.
                            OnScanCompleted(new ScanCompletedEventArgs(newReaderCount, isAutoScan, true));
							lock (scanStatusLock)
							{
								if (!autoScanIsActive)
								{
									portScanIsActive = false;
									return;
								}
							}
                            // The next round runs on this port thread while scanFinishedLock is
                            // still held; Monitor locks are reentrant, and ScanPorts returns as
                            // soon as it has started the new port threads.
                            Thread.Sleep(1000);
                            //if auto scan
                            ScanPorts(true);
                            return;
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Checks for subscribers, then posts the raise to the context; the handler is read again
        /// when the posted callback runs, so unsubscribing in between is tolerated.
        /// </summary>
        protected virtual void OnReaderListChanged(LFReaderListChangedEventArgs e)
        {
            if (this.LFreaderListChanged != null)
                context.Post(innerArgs => LFreaderListChanged?.Invoke(this, e), e);
        }
        protected virtual void OnScanCompleted(ScanCompletedEventArgs e)
        {
            if (this.scanCompleted != null)
                context.Post(innerArgs => scanCompleted?.Invoke(this, e), e);
        }

        /// <summary>
        /// Returns false without doing anything if a round is already running, including an
        /// auto-scan round; otherwise it starts a single round that ends with scanCompleted.
        /// </summary>
        public bool ScanOnce()
        {
            lock (scanStatusLock)
            {
                if (portScanIsActive)
                    return false;

                portScanIsActive = true;
            }
            Thread scanThread = new Thread(ScanPorts);
            scanThread.IsBackground = true;
            scanThread.Start(false);
            Thread.Sleep(0);
            return true;
        }

        /// <summary>
        /// The flag is set even when a round is already running, so a one-off round started by
        /// ScanOnce turns into auto scanning when it finishes.
        /// </summary>
        public void StartAutoScan()
        {
            lock (scanStatusLock)
            {
                autoScanIsActive = true;
                if (portScanIsActive)
                    return;

                portScanIsActive = true;
            }

            Thread scanThread = new Thread(ScanPorts);
            scanThread.IsBackground = true;
            scanThread.Start(true);
            Thread.Sleep(0);

        }

        /// <summary>
        /// Only clears the flag: the current round runs to completion, and portScanIsActive is
        /// cleared when that round ends.
        /// </summary>
        public void StopAutoScan()
        {

            lock (scanStatusLock)
                autoScanIsActive = false;

        }



        //Port and connection initialization...
        private void InitializePort(System.IO.Ports.SerialPort sp)
        {
            sp.BaudRate = scannerBaudRate;
            sp.StopBits = scannerStopBits;
            sp.Parity = scannerParity;
            sp.DataBits = scannerDataBits;
            sp.ReadTimeout = scannerReadTimeout;
            sp.WriteTimeout = scannerWriteTimeout;
        }

        private bool ParsePortName(ref String portName)
        {
            // Cheap pre-check; the regex then keeps only the first COM\d+ match, for example
            // "COM7" stays "COM7".
            if (!portName.Contains("COM"))
                return false;
            //regular expression mode
            String pattern = @"COM\d+";
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern);
            System.Text.RegularExpressions.Match m = regex.Match(portName);
            if (m.Success)
            {
                portName = m.Value;
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Returns a copy made under the list lock, so callers can iterate it while scan threads
        /// add or remove readers.
        /// </summary>
        public List<RfidReaderTI_LF_MDR2> GetReaderList()
        {
            lock (rfidReaderList)
            {
                List<RfidReaderTI_LF_MDR2> tmp = new List<RfidReaderTI_LF_MDR2>();
                foreach (RfidReaderTI_LF_MDR2 reader in rfidReaderList)
                {
                    tmp.Add(reader);
                }
                return tmp;
            }
        }
        public int ReaderCount
        {
            // Locks rfidReaderList; this is safe inside the other locked methods because Monitor
            // locks are reentrant.
            get { lock (rfidReaderList) return rfidReaderList.Count; }
        }


        public void AddReader(String portName, byte[] sensorserial)
        {
            lock (rfidReaderList)

            {
                // The serial holds the reader type, which readers of one model share, so only a
                // reader found again on its own port replaces the old entry.
                RfidReaderTI_LF_MDR2 oldReader = GetReader(portName);
                if (oldReader != null)
                {
                    oldReader.CloseSerialPort();
                    rfidReaderList.Remove(oldReader);
                    // A removal event carries the old reader's serial and a null reader.
                    OnReaderListChanged(new LFReaderListChangedEventArgs(oldReader.serial, ReaderListAction.ReaderRemoved, null));
                }

                RfidReaderTI_LF_MDR2 reader = new RfidReaderTI_LF_MDR2(portName, sensorserial,context);
                rfidReaderList.Add(reader);
                OnReaderListChanged(new LFReaderListChangedEventArgs(sensorserial, ReaderListAction.ReaderAdded, reader));

            }
        }
        
        /// <summary>
        /// A null serial removes every reader, walking backwards so RemoveAt does not shift entries
        /// that have not been visited yet, and raises one event per reader with a null serial.
        /// Otherwise only the first reader whose first 8 serial bytes match is removed.
        /// </summary>
        public void RemoveReader(byte[] serial)
        {
            lock (rfidReaderList)
            {
                if (rfidReaderList.Count == 0)
                    return;
                if (serial == null)
                {

                    for (int i = rfidReaderList.Count - 1; i >= 0; i--)
                    {
                        rfidReaderList[i].CloseSerialPort();
                        rfidReaderList.RemoveAt(i);
                        OnReaderListChanged(new LFReaderListChangedEventArgs(serial, ReaderListAction.ReaderRemoved, null));
                    }
                }
                else
                {
                   for (int i = 0; i < ReaderCount; i++)
                   {
                       bool equal = true;
                       for (int j = 0; j < 8; j++)
                           if (rfidReaderList[i].serial[j] != serial[j])
                               equal = false;

                       if (equal)
                        {
                            rfidReaderList[i].CloseSerialPort();
                            rfidReaderList.RemoveAt(i);
                            OnReaderListChanged(new LFReaderListChangedEventArgs(serial, ReaderListAction.ReaderRemoved, null));
                            return;
                        }
                    }
                }
            }
        }
        
        void reader_failedToOpenSerialPort(object sender, EventArgs e)
        {
            lock (rfidReaderList)
            {
            }
        }

        //Go throug rfidReaderList (there could be many port opened) and close ports
        public void CloseAllPorts()
        {
            // Closes each reader's port but leaves the readers in the list.
            lock (rfidReaderList)
            {
                for (int i = ReaderCount - 1; i >= 0; i--)
                {
                    rfidReaderList[i].CloseSerialPort();
                }
            }
        }
        
        //Finds particular reader (key is the unique port name)
        public RfidReaderTI_LF_MDR2 GetReader(String portName)
        {
            // Matching is an exact, case-sensitive comparison with PortName, and the first hit is
            // returned.
            if (portName == null)
                return null;

            lock (rfidReaderList)
            {
                for (int i = 0; i < ReaderCount; i++)
                {
                    if (rfidReaderList[i].PortName == portName)
                        return rfidReaderList[i];
                }
                return null;
            }
        }

        /// <summary>
        /// Fills readerTypesList with the 8-byte codes that ScanOnPort compares against bytes 2 to
        /// 9 of a reply; the constructor calls it once.
        /// </summary>
        public void AddDefaultReaderTypesToList()
        {
            byte[] omk11012 =
            {
                0x09, 0x3e, 0x8a, 0x46, 0x10, 0x00, 0x15, 0x00      
            };
            //OMK 11012 - TIRIS Universal-Balun MDR-2
            readerTypesList.Add(omk11012);
            byte[] omk11010 =
            {
                0x09, 0x3e, 0x8a, 0x46, 0x0d, 0x00, 0x12, 0x00       
            };
            //OMK 11010 - TIRIS Universal-Balun MDR - 2
            readerTypesList.Add(omk11010);
        }
    }
}
