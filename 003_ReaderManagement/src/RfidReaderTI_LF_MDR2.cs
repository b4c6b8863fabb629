using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace ReaderManagement
{
    /// <summary>
    /// Drives the reader from one background thread that never ends. Every request waits for its
    /// answer or about one second before the next is sent, and answers are matched by the request
    /// type they confirm.
    /// </summary>
    public class RfidReaderTI_LF_MDR2
    {
        /// <summary>
        /// Held for the whole send-and-wait cycle so only one request is ever outstanding.
        /// DataReceivedHandler relies on that to know which answer it is reading.
        /// </summary>
        private object requestLock = new Object();        // Locking object for requests (Read, Write, ...)
        private List<byte> receivedData = new List<byte>();        // Array to store commands send from the reader (Copy1)
        private List<byte> answer = new List<byte>();        // Array to store commands send from the reader (Copy2)
        public byte[] serial;
        private string portName = "";         // Name of the port which shoul be opened (e.g. COM1, COM2, ...)
        private SerialPort mySerialPort = new SerialPort();        // Serial port
        // Datenabgleich vom Leser.
        private RequestType waitForConfirmation = RequestType.None;        // Value indicating if the reader should wait for confirmation from the connected readers or not
        private object waitForConfirmationLock = new Object();        // Locking object for wait for confirmation (locked when accessed)
        // Hier geht der Leser warten, bis er eine Antwort hat.
        // Eventhandling
        // Aktuell moeglich: failedToOpenSerialPort, SensorDataReceived
        private System.EventHandler failedToOpenSerialPortHandler;
        private SensorDataReceivedEventHandler sensorDataReceivedHandler;
        private SynchronizationContext guiSynchContext;

        /// <summary>
        ///   Constructor of the rfid reader for the low level rfid service. It opens the serial port on the given port,
        ///   tries to set the reading power of the reader to maximum and starts an endless reading loop.
        /// </summary>
        public RfidReaderTI_LF_MDR2(string portName, byte[] serial, SynchronizationContext context)
        {
            // Sensor and failure events are posted to this context, so it must not be null once a
            // reader thread is running.
            guiSynchContext = context;
            this.serial = serial;
            this.PortName = portName;
            // The port is opened and polled on a background thread so the constructor returns at
            // once and the thread cannot keep the process alive.
            Thread initThread = new Thread(new ThreadStart(InitializeReader));
            initThread.IsBackground = true;
            initThread.Start();
        }

        /// <summary>
        /// This constructor starts no thread and leaves PortName empty, so the object never talks
        /// to a reader.
        /// </summary>
        public RfidReaderTI_LF_MDR2()
        {
        }

        /// <summary>
        /// Aktuelle Einstellungen: PowerWriteBurst1, PowerWriteBurst2, 
        /// </summary>
        private void InitializeReader()
        {
            InitializeSerialPort();
            // Five attempts 200 ms apart, which is roughly one second before giving up.
            OpenSerialPort(5, 200, true);

            // When the port cannot be opened, the failure is reported, the handler is detached and
            // the thread ends. Nothing retries later.
            if (!MySerialPort.IsOpen)
            {
                OnFailedToOpenSerialPort();
                MySerialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                return;
            }


            // Diese Werte schreibt eine MultiSampler-Anwendung beim Start nicht. Warum auch immer.

            // 0x04 (Lesebefehl, 4 wird uebergeben)
            // 0x83, 0x10 (Adressdefinition, 0x8310 steht im Handbuch auf Adresse 67)
            // 0x00, 0x64
            // 0xf3 (Checksumme)
            byte[] a = { 0x01, 0x04, 0x83, 0x10, 0x00, 0x64, 0xf3 };
            // und noch eine aend. des Power Write Burst Registers.
            // 0x04
            // 0x83, 0x12 (Adressdefinition, 0x8312 steht im Handbuch auf Adresse 68)
            // 0x00, 0x82
            // 0x17 (Checksumme)
            byte[] b = { 0x01, 0x04, 0x83, 0x12, 0x00, 0x82, 0x17 };
            // 0x83 0x44 18 (Adressdefinition eines Registers fuer das Senden von Daten an einen Sensor)
            // 0x00
            // 0xc4 (Checksumme)
            // Schaltet das Geraet von Empfangen ins Senden.
            // Im Fall, wo noch kein Transponder gefunden ist wird nichts gesendet.
            byte[] c = { 0x01, 0x03, 0x83, 0x44, 0x00, 0xc4 };
            // Erste Schreibsequenz nach MFS-Datenuebertragungsprotokoll (siehe Abschnitt 5.3 im User-Manual):
            // Byte 00: Schreibkommando
            // Byte 01: Datenlaenge ab Byte 03 + 1 (Checksumme)
            // Byte 02: allg. HT Set/Clear/Toggle (Set: 05xx; Clear: 06xx; Toggle: 07xx; weitere: 08xx-0axx; xx=HT-Zahl, HT-Zahl = positiver HT-Wert-1.EGrad)
            // Byte 03: HT-Handling fuer HT-Registerzahl 0 (Set: 05xx; Clear: 06xx; Toggle: 07xx; weitere: 08xx-0axx; xx=HT-Zahl, wie bei allg. HT, ignoriert fuer HT-Zahl 0)
            // Byte 04: MSP-Register (000xxx00 => Reg. 1, Feuchte; 000xxx01 => Reg. 2, Temp.)
            // Byte 13: Checksumme
            // 0x0b (Datenlaenge)
            // 0x80 (Nicht uebersetzt)
            // 0x07 (MSP-Register=1, Wert 05 in Big Endian, Feuchte)
            // 0x35 (MSP-Register=2, Wert 07 in Big Endian, Temperatur)
            byte[] d = { 0x01, 0x0b, 0x80, 0x07, 0x35, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x82, 0x3b };
            // Polls forever. Each pass sends the register writes again and then the sensor
            // request, with 500 ms between passes, so the stack still runs even if a write failed
            // earlier.
            while (true)
            {
                SendRequestToReader(new Request(a, RequestType.PWBurst1));
                SendRequestToReader(new Request(b, RequestType.PWBurst2));
                SendRequestToReader(new Request(c, RequestType.CarrierOff));
                // Only this answer carries sensor values. It must be sent last so the bytes it
                // gets back are not confirmed as one of the writes.
                SendRequestToReader(new Request(d, RequestType.MSPAccess));
                Thread.Sleep(500);
            }
        }

        /// <summary>
        ///   Initializes the serial port. Sets the port name, the baud rate and add a event handler for incoming data.
        /// </summary>
        private void InitializeSerialPort()
        {
            // Replaces the field object, so later locks on mySerialPort lock this new instance and
            // not the one made at construction.
            MySerialPort = new SerialPort();
            MySerialPort.BaudRate = 9600;
            MySerialPort.StopBits = StopBits.One;
            MySerialPort.Parity = Parity.None;
            MySerialPort.DataBits = 8;
            MySerialPort.ReadTimeout = 500;
            MySerialPort.WriteTimeout = 5000;
            MySerialPort.PortName = this.PortName;
            MySerialPort.Encoding = Encoding.ASCII;
            // The handler is attached before the port is opened so no early bytes are missed.
            MySerialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
        }

        /// <summary>
        ///   Tries to open the serial port. Retries totalRetries times and increases the time
        ///   to wait between each retry (from 0 to start then). Returns true if the serial port could
        ///   be opened, false else.
        /// </summary>
        public bool OpenSerialPort(int totalRetries, int time, bool equalTimeSteps)
        {
            // Locks the port object itself. A reassignment of MySerialPort during this call would
            // let another thread take a different lock.
            lock (mySerialPort)
            {
                int retries = totalRetries;
                while (retries > 0)
                {
                    if (!mySerialPort.IsOpen)
                    {
                        // Sleeps only before a retry, so the first attempt starts at once. With
                        // equalTimeSteps false and time 200, the waits are 200, 400, 600, ... ms.
                        if (retries != totalRetries)
                        {
                            int timeToWait = -1;
                            if (equalTimeSteps)
                            {
                                timeToWait = time;
                            }
                            else
                            {
                                timeToWait = (totalRetries - retries) * time;
                            }
                            Thread.Sleep(timeToWait);
                        }
                        try
                        {
                            mySerialPort.Open();
                            // Keeps the finalizer of the underlying stream from running on its
                            // own, so the stream is only torn down when the port is closed.
                            GC.SuppressFinalize(mySerialPort.BaseStream);
                            return true;
                        }
                        catch (Exception)
                        {
                            // Any open failure counts as one attempt. An open port is never a
                            // failure and returns true straight away.
                            retries--;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
                // Reached only after totalRetries failed attempts. A value of 0 or less returns
                // false without trying at all.
                return false;
            }
        }

        /// <summary>
        ///   Closes the serial port of the reader.
        /// </summary>
        public void CloseSerialPort()
        {
            // Exceptions from close or dispose are swallowed, so calling this on a port that was
            // never opened does nothing visible.
            try
            {
                MySerialPort.Close();
                MySerialPort.Dispose();
                MySerialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///   Sends a given request to the reader.
        /// </summary>
        public void SendRequestToReader(Object obj)
        {
            lock (requestLock)
            {
                // obj must be a Request whose ToSend is a byte array. Any other type throws an
                // InvalidCastException outside the try block.
                Request request = (Request)obj;
                try
                {
                    // Set before writing, so an answer that arrives right after the write is
                    // already matched against this request.
                    WaitForConfirmation = request.Type;
                    MySerialPort.Write((byte[])request.ToSend, 0, ((byte[])request.ToSend).Length);

                    // Wait until reader answered or 1 second passed
                    int i = 10;
                    // Polls every 100 ms. The data handler ends the wait by setting the state to
                    // None. After 10 checks without an answer the wait clears itself and returns,
                    // so a silent reader costs about one second per request.
                    while (true)
                    {
                        lock (waitForConfirmationLock)
                        {
                            if (WaitForConfirmation == request.Type)
                            {
                                if (--i == 0)
                                {
                                    WaitForConfirmation = RequestType.None;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        Thread.Sleep(100);
                    }
                }
                catch (Exception)
                {
                    lock (waitForConfirmationLock)
                    {
                        // A failed write or wait leaves no pending request, so the next reply is
                        // not taken as confirming this one.
                        WaitForConfirmation = RequestType.None;
                    }
                }
            }
        }

        /// <summary>
        ///   Method for handling incoming data. Reads all available bytes from the reader, confirms the
        ///   pending request and converts the sensor values of an MSP access answer.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on a serial port worker thread. The buffer is cleared at the end of each call,
            // so every call handles only the bytes that were available at that moment, but for
            // the first part of a sensor answer, which waits for the rest.
            lock (receivedData)
            {
                try
                {
                    while (mySerialPort.BytesToRead > 0)
                    {
                        try
                        {
                            // A failing single byte read is skipped, which can shorten the frame
                            // and make it fail the length check below.
                            receivedData.Add((byte)mySerialPort.ReadByte());
                        }
                        catch (Exception)
                        {

                        }
                    }
                    lock (waitForConfirmationLock)
                    {
                        // For the three register writes, any bytes at all count as confirmation.
                        // Their content is not checked.
                        if (WaitForConfirmation == RequestType.PWBurst1)
                        {
                            waitForConfirmation = RequestType.None;
                        }
                        if (WaitForConfirmation == RequestType.PWBurst2)
                        {
                            waitForConfirmation = RequestType.None;
                        }
                        if (WaitForConfirmation == RequestType.CarrierOff)
                        {
                            waitForConfirmation = RequestType.None;
                        }
                        if (WaitForConfirmation == RequestType.MSPAccess)
                        {
                            double temp = 0.0;
                            double hum = 0.0;
                            // Only a frame of exactly 11 bytes is decoded. Fewer bytes are an
                            // answer split over two events: they are kept until the rest
                            // arrives. A longer answer is reported to listeners as
                            // double.MinValue for both values.
                            if (receivedData.Count < 11)
                            {
                                return;
                            }
                            if (receivedData.Count != 11)
                            {
                                waitForConfirmation = RequestType.None;
                                OnSensorDataReceived(new SensorDataReceivedEventArgs(double.MinValue, double.MinValue));
                            }
                            else
                            {
                                // Bytes 6 and 7 hold humidity and bytes 8 and 9 hold temperature,
                                // each with the low byte first.
                                byte[] tmpTemp = { receivedData[8], receivedData[9] };
                                byte[] tmpHum = { receivedData[6], receivedData[7] };
                                int tempDez = tmpTemp[1] * 256 + tmpTemp[0];
                                temp = tempDez;
                                int humDez = tmpHum[1] * 256 + tmpHum[0];
                                hum = humDez;
                                // Werte aus den MFS-Registern werden umgerechnet
                                temp = (temp - 24925) / 374.4 + 20;
                                // Raw 18874 maps to 30 %, and each 523.98 counts adds one percent.
                                // For example, a raw value of 19397.98 gives 31.
                                hum = (hum - 18874) / 523.98 + 30;
                                waitForConfirmation = RequestType.None;
                                OnSensorDataReceived(new SensorDataReceivedEventArgs(hum, temp));
                            }
                        }
                    }
                    // Clearing after every call means bytes never carry over into the next answer,
                    // except for a sensor answer that is not complete yet.
                    receivedData.Clear();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Property to get/set the serial port.
        /// </summary>
        private SerialPort MySerialPort
        {
            get
            {
                lock (mySerialPort)
                {
                    return mySerialPort;
                }
            }
            set
            {
                lock (mySerialPort)
                {
                    mySerialPort = value;
                }
            }
        }

        /// <summary>
        /// Property to get/set the request waited for to confirm.
        /// </summary>
        private RequestType WaitForConfirmation
        {
            get
            {
                lock (waitForConfirmationLock)
                {
                    return waitForConfirmation;
                }
            }
            set
            {
                lock (waitForConfirmationLock)
                {
                    waitForConfirmation = value;
                }
            }
        }

        /// <summary>
        /// Property to set/get the port name.
        /// </summary>
        public string PortName
        {
            get
            {
                // Locks on the current string instance, which changes on every set, so this lock
                // does not serialize a get against a set.
                lock (portName)
                {
                    return portName;
                }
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
        ///   Properties to add and remove OK events.
        /// </summary>
        public event EventHandler failedToOpenSerialPort
        {
            add { failedToOpenSerialPortHandler += value; }
            remove { failedToOpenSerialPortHandler -= value; }
        }
        public event SensorDataReceivedEventHandler SensorDataReceived
        {
            add { sensorDataReceivedHandler += value; }
            remove { sensorDataReceivedHandler -= value; }
        }

        /// <summary>
        ///   Methods which fire OK events.
        /// </summary>
        protected virtual void OnFailedToOpenSerialPort()
        {
            TriggerEventInGuiContext(failedToOpenSerialPortHandler);
        }

        protected virtual void TriggerEventInGuiContext(EventHandler eventHandler)
        {
            if (eventHandler != null)
            {
                // Posted, not sent, so the reader thread never blocks on the interface thread.
                guiSynchContext.Post(innerArgs => eventHandler.Invoke(this, EventArgs.Empty), null);

            }
        }

        protected virtual void OnSensorDataReceived(SensorDataReceivedEventArgs e)
        {
            if (sensorDataReceivedHandler != null)
            {
                // The handler field is read when the post runs, not when it is queued, so a
                // listener removed in between is not called; a field found null is skipped.
                guiSynchContext.Post(innerArgs => sensorDataReceivedHandler?.Invoke(this, e), e);
            }
        }
    }

    /// <summary>
    /// Both values are double.MinValue when the sensor answer had the wrong length.
    /// </summary>
    public class SensorDataReceivedEventArgs
    {
        private double hum;
        private double temp;

        public SensorDataReceivedEventArgs(double hum, double temp)
        {
            this.hum = hum;
            this.temp = temp;
        }

        public double Hum
        {
            get
            {
                return hum;
            }
        }

        public double Temp
        {
            get
            {
                return temp;
            }
        }
    }
}
