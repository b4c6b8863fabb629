using System;
using System.Collections.Generic;
using System.Linq;
using FTD2XX_NET;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using System.IO;
using System.Text;

namespace ReaderManagement.Devices.DRV8811EVM {
    /// <summary>
    /// Provides an abstraction layer to the DRV8811 stepper motor evaluation board.
    /// </summary>
    public partial class DRV8811 {
        #region Private const members

        /// <summary>
        /// Request timeout in milliseconds; nothing else in this file reads it.
        /// </summary>
        protected static long REQUEST_TIMEOUT_MS = 5000;
        /// <summary>
        /// Link settings are 9600 baud, 8 data bits, no parity and one stop bit, with 1 s read and
        /// write timeouts. InitSerialPort applies them to every port this class opens.
        /// </summary>
        protected static int SP_BAUD_RATE = 9600;
        protected static StopBits SP_STOP_BITS = StopBits.One;
        protected static Parity SP_PARITY = Parity.None;
        protected static int SP_DATA_BITS = 8;
        protected static int SP_READ_TIMEOUT = 1000;
        protected static int SP_WRITE_TIMEOUT = 1000;
        protected static Encoding SP_ENCODING = Encoding.ASCII;

        /// <summary>
        /// Both values must match what the FTDI chip reports. The description is compared
        /// case-insensitively, and the serial number must begin with this prefix (case-sensitive).
        /// </summary>
        protected static readonly string FTDI_MOTOR_DESCRIPTION = "Stepper motor control";
        protected static readonly string FTDI_MOTOR_SERIAL_NUMBER_START = "KTS";

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Order matters here. The sender thread starts first, so requests queued by
        /// SetConfigFromFile are sent. StartComRequest writes directly and does not go through the
        /// queue. The thread is a background thread, so it never keeps the process alive.
        /// </summary>
        public DRV8811(SerialPort sp, SynchronizationContext context, string applicationPath, bool setConfigOnStartup) {
            SerialPort = sp;
            SerialPort.DataReceived += SerialPort_DataReceived;
            synchContext = context;
            waitHandle = new ManualResetEvent(false);
            new Thread(new ParameterizedThreadStart(SendRequest)) {
                IsBackground = true
            }.Start();

            // This handshake bypasses the queue and is written synchronously before any config
            // request is queued. Queued requests can still interleave with it, because the sender
            // thread is already running.
            StartComRequest();

            // The config file is read only when the flag is set and a path is given. A missing
            // file is reported as FileNotFound, not thrown.
            if (setConfigOnStartup && applicationPath != null) {
                string configFile = Path.Combine(applicationPath, "MotorConfig.xml");
                SetConfigFromFile(configFile);
            }
        }
        /// <summary>
        /// The finalizer only unsubscribes the receive handler. It does not close or dispose the
        /// port; CloseSerialPort does that.
        /// </summary>
        ~DRV8811() {
            SerialPort.DataReceived -= SerialPort_DataReceived;
        }

        #endregion

        #region Public static constants

        // defaults
        public static readonly MotorStates DEFAULT_MOTOR_STATE = MotorStates.Disabled;
        public static readonly MotorDirections DEFAULT_MOTOR_DIRECTION = MotorDirections.Forward;
        public static readonly MotorSteps DEFAULT_MOTOR_STEPS = MotorSteps.Full;
        public static readonly MotorSynchRecirculations DEFAULT_MOTOR_SYNCH_RECIRCULATION = MotorSynchRecirculations.Enabled;
        public static readonly double DEFAULT_CURRENT_VREF = 0.0;
        public static readonly int DEFAULT_MOVE_STEP_COUNT = 1;
        public static readonly int DEFAULT_PULSES_PER_SECOND = 1000;
        public static readonly byte DEFAULT_ACCELERATION_RATE = 50;
        public static readonly byte DEFAULT_TIME_BASE = 1;

        #endregion

        #region Public static methods
        /// <summary>
        /// Create a DRV8811 object.
        /// </summary>
        /// <param name="portName">COM port name e.g. "COM15"</param>
        /// <param name="context">Sync context for main GUI thread</param>
        /// <param name="applicationPath">Path to configuration file</param>
        /// <param name="setConfigOnStartup">Flag to indicate whether or not to use config file</param>
        /// <returns>DRV8811 object if successful, null on failure</returns>
        public static DRV8811 CreateDRV8811(string portName, SynchronizationContext context, string applicationPath, bool setConfigOnStartup) {
            // The port is configured before Open so the baud rate and framing are in place from
            // the first byte.
            SerialPort sp = new SerialPort();
            InitSerialPort(sp, portName);
            // Open failures are swallowed on purpose. The IsOpen check below decides success, so
            // any open error becomes a null return.
            try {
                sp.Open();
            } catch (Exception) { }
            // Short settle delay after opening, before the first handshake write.
            Thread.Sleep(100);

            // A port that failed to open is disposed here, so the caller never owns a half-built
            // object.
            if (!sp.IsOpen) {
                sp.Dispose();
                return null;
            }

            return new DRV8811(sp, context, applicationPath, setConfigOnStartup);
        }

        /// <summary>
        /// Create a DRV8811 object.
        /// </summary>
        /// <param name="context">Sync context for main GUI thread</param>
        /// <param name="applicationPath">Path to configuration file</param>
        /// <param name="setConfigOnStartup">Flag to indicate whether or not to use config file</param>
        /// <returns>DRV8811 object if successful, null on failure</returns>
        public static DRV8811 CreateDRV8811(SynchronizationContext context, string applicationPath, bool setConfigOnStartup) {
            // Discovers the board through the FTDI driver. It returns null when no matching device
            // or COM port is found, and that null propagates as a null result.
            string portName = GetDeviceComPort();
            if (string.IsNullOrEmpty(portName)) {
                return null;
            }

            return CreateDRV8811(portName, context, applicationPath, setConfigOnStartup);
        }

        #endregion

        #region Motor state

        /// <summary>
        /// Raised when the motor state has changed.
        /// </summary>
        public event EventHandler motorStateChanged;

        /// <summary>
        /// Action to perform when the motor state has changed.
        /// </summary>
        protected virtual void OnMotorStateChanged() {
            TriggerEventInGuiContext(motorStateChanged);
        }

        /// <summary>
        /// Current motor state.
        /// </summary>
        public MotorStates MotorState {
            get {
                lock (objLock) {
                    return motorState;
                }
            }
            protected set {
                lock (objLock) {
                    motorState = value;
                    OnMotorStateChanged();
                }
            }
        }

        #endregion

        #region Motor direction

        /// <summary>
        /// Current motor direction.
        /// </summary>
        public MotorDirections MotorDirection {
            get {
                lock (objLock) {
                    return motorDirection;
                }
            }
            protected set {
                lock (objLock) {
                    motorDirection = value;
                }
            }
        }

        #endregion

        #region Motor step

        /// <summary>
        /// Current motor steps
        /// </summary>
        public MotorSteps MotorStep {
            get {
                lock (objLock) {
                    return motorStep;
                }
            }
            protected set {
                lock (objLock) {
                    motorStep = value;
                }
            }
        }

        #endregion

        #region Motor synch recirculation

        /// <summary>
        /// Determines whether recirculation current is limited based on the period of the PWM
        /// The device maintains a period counter that increments with each PWM period and is cleared at the end of recirculation.
        /// If the count would otherwise exceed the period, then the recirculation current in limited to TOFF. (From datasheet)
        /// </summary>
        public MotorSynchRecirculations MotorSynchRecirculation {
            get {
                lock (objLock) {
                    return motorSynchRecirculation;
                }
            }
            protected set {
                lock (objLock) {
                    motorSynchRecirculation = value;
                }
            }
        }

        #endregion

        #region Create requests

        /// <summary>
        /// Helper function to create a motor control request.
        /// </summary>
        /// <param name="current">Current value</param>
        /// <param name="state">Motor state</param>
        /// <param name="steps">Motor step mode</param>
        /// <param name="direction">Direction</param>
        /// <param name="synch">Synch recirculation</param>
        /// <returns></returns>
        protected byte[] CreateMotorControlsRequest(double current, MotorStates state, MotorSteps steps, MotorDirections direction, MotorSynchRecirculations synch) {
            // Controls packet layout: byte 0 is command 0x03 and byte 1 is the OR of the state,
            // step, direction and synch flag bits. Bytes 2 to 4 stay zero unless a current has
            // been set. The flag values must occupy distinct bits, or the ORs below would merge
            // settings.
            byte[] request = new byte[] { 0x03, 0x00, 0x00, 0x00, 0x00 };
            request[1] |= (byte)state;
            request[1] |= (byte)steps;
            request[1] |= (byte)direction;
            request[1] |= (byte)synch;
            // Bit 0x02 is always set, so fault detection stays enabled in every controls packet.
            request[1] |= 0x02; // fault detect en

            // Until SetCurrentVRef has run once, the packet carries no current field, so controls
            // requests never send the default 0 V reference.
            if (currentWasSet) { //set current
                int rawValue;
                // NaN means "keep the stored reference". Any other value also overwrites
                // CurrentVRef as a side effect.
                if (double.IsNaN(current)) {
                    rawValue = ComputeCurrentValue(CurrentVRef);
                }
                else {
                    CurrentVRef = current;
                    rawValue = ComputeCurrentValue(current);
                }

                // The current field is 0x40 followed by a 12-bit value, high nibble first. For
                // example, 1.0 V gives 1638 = 0x666, which is sent as 0x40 0x06 0x66.
                request[2] = 0x40;
                // The 0x0F mask keeps only 12 bits. The largest accepted reference, 2.5 V, gives
                // 4095 = 0xFFF, which still fits; anything larger would wrap.
                request[3] = (byte)((rawValue >> 8) & 0x0F);
                request[4] = (byte)(rawValue & 0xFF);
            }

            return request;
        }

        #endregion

        #region Start initial com request
        /// <summary>
        /// Starts initial communication request with the device
        /// </summary>
        public void StartComRequest() {
            // Start-communication packet, command 0xF1 with four zero bytes. It is written
            // directly, so any reply arrives while AwaitResponse is false and is discarded.
            byte[] request = new byte[] { 0xF1, 0x00, 0x00, 0x00, 0x00 };
            SendDataViaSerialPort(request);
            // Gives the board time to handle the handshake before the caller continues.
            Thread.Sleep(150);
        }

        #endregion

        #region Set motor controls

        /// <summary>
        /// Sets the motor state to the stored motor state. Similar to calling SetMotorState(CurrentVRef, MotorState)
        /// </summary>
        protected void SetMotorState() {
            // Replays the stored settings through the queue. The packet is built at send time, so
            // it reflects values changed after queuing. The current argument is the stored
            // reference, not NaN.
            AddRequestToQueue(new Request(null, null,
               () => {
                   lock (objLock) {
                       currentRequest.Content = CreateMotorControlsRequest(CurrentVRef, MotorState, MotorStep, MotorDirection, MotorSynchRecirculation);
                   }

                   return true;
               },
               (o) => {
                   // Any reply, even a malformed one, counts as success here, so this request
                   // never leaves the receive side waiting.
                   return true;
               },
               (o) => {
               }
            ));
        }

        /// <summary>
        /// Sets the motor state to the specified values.
        /// </summary>
        /// <param name="current">Current value</param>
        /// <param name="state">Motor state</param>
        public void SetMotorState(double current, MotorStates state) {
            // The state and current travel in Args because the lambdas read them back through
            // currentRequest on the sender thread, not from the closure.
            AddRequestToQueue(new Request(null, new KeyValuePair<double, MotorStates>(current, state),
                () => {
                    lock (objLock) {
                        // MotorState is set when the packet is built, before the board replies,
                        // and set again when the reply is accepted. A failed reply does not roll
                        // it back.
                        MotorState = ((KeyValuePair<double, MotorStates>)currentRequest.Args).Value;
                        currentRequest.Content = CreateMotorControlsRequest(((KeyValuePair<double, MotorStates>)currentRequest.Args).Key,
                                                                            ((KeyValuePair<double, MotorStates>)currentRequest.Args).Value,
                                                                             MotorStep, MotorDirection, MotorSynchRecirculation);
                    }

                    return true;
                },
                (o) => {
                    // A reply is accepted only if it is exactly the three bytes 00 00 01. A
                    // shorter partial reply returns false, so its bytes stay buffered and the next
                    // bytes are appended to them.
                    if (o.Count == 3) {
                        if (o[0] == 0x00 && o[1] == 0x00 && o[2] == 0x01) {
                            MotorState = ((KeyValuePair<double, MotorStates>)currentRequest.Args).Value;
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                }
            ));
        }

        /// <summary>
        /// Raised when the motor step setting has changed.
        /// </summary>
        public event RequestEventHandler motorStepsChanged;

        /// <summary>
        /// Action to perform when the motor step setting has changed.
        /// </summary>
        protected virtual void OnMotorStepsChanged(bool success, object obj) {
            TriggerEventInGuiContext(motorStepsChanged, new RequestEventArgs(success, obj));
        }

        /// <summary>
        /// Sets the motor step setting.
        /// </summary>
        /// <param name="current">Current value</param>
        /// <param name="steps">Motor step mode</param>
        public void SetMotorSteps(double current, MotorSteps steps) {
            // Same pattern as SetMotorState. The step mode is stored before sending, and the
            // changed event fires only after the 00 00 01 acknowledgement.
            AddRequestToQueue(new Request(null, new KeyValuePair<double, MotorSteps>(current, steps),
                () => {
                    lock (objLock) {
                        // The local value changes even if the board later rejects the request.
                        // Listeners learn of a rejection only through the failure callback.
                        MotorStep = ((KeyValuePair<double, MotorSteps>)currentRequest.Args).Value;
                        currentRequest.Content = CreateMotorControlsRequest(((KeyValuePair<double, MotorSteps>)currentRequest.Args).Key,
                                                                            MotorState,
                                                                            ((KeyValuePair<double, MotorSteps>)currentRequest.Args).Value,
                                                                             MotorDirection, MotorSynchRecirculation);
                    }

                    return true;
                },
                (o) => {
                    if (o.Count == 3) {
                        if (o[0] == 0x00 && o[1] == 0x00 && o[2] == 0x01) {
                            MotorStep = ((KeyValuePair<double, MotorSteps>)currentRequest.Args).Value;
                            OnMotorStepsChanged(true, null);
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                    OnMotorStepsChanged(false, o);
                }
            ));
        }

        /// <summary>
        /// Raised when the motor direction setting has changed.
        /// </summary>
        public event RequestEventHandler motorDirectionChanged;

        /// <summary>
        /// Action to perform when the motor direction setting has changed.
        /// </summary>
        protected virtual void OnMotorDirectionChanged(bool success, object obj) {
            TriggerEventInGuiContext(motorDirectionChanged, new RequestEventArgs(success, obj));
        }

        /// <summary>
        /// Sets the motor direction setting.
        /// </summary>
        /// <param name="current">Current value</param>
        /// <param name="direction">Motor direction</param>
        public void SetMotorDirection(double current, MotorDirections direction) {
            // The direction is recorded before sending, and the rest of the packet is taken from
            // the current stored state, step mode and synch setting.
            AddRequestToQueue(new Request(null, new KeyValuePair<double, MotorDirections>(current, direction),
                () => {
                    lock (objLock) {
                        MotorDirection = ((KeyValuePair<double, MotorDirections>)currentRequest.Args).Value;
                        currentRequest.Content = CreateMotorControlsRequest(((KeyValuePair<double, MotorDirections>)currentRequest.Args).Key,
                                                                            MotorState,
                                                                            MotorStep,
                                                                            ((KeyValuePair<double, MotorDirections>)currentRequest.Args).Value,
                                                                             MotorSynchRecirculation);
                    }

                    return true;
                },
                (o) => {
                    if (o.Count == 3) {
                        if (o[0] == 0x00 && o[1] == 0x00 && o[2] == 0x01) {
                            MotorDirection = ((KeyValuePair<double, MotorDirections>)currentRequest.Args).Value;
                            OnMotorDirectionChanged(true, null);
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                    OnMotorDirectionChanged(false, o);
                }
            ));
        }

        /// <summary>
        /// Raised when the synch recirculation setting has changed.
        /// </summary>
        public event RequestEventHandler motorSynchRecirculationChanged;

        /// <summary>
        /// Action to perform when the synch recirculation setting has changed.
        /// </summary>
        protected virtual void OnMotorSynchRecirculationChanged(bool success, object obj) {
            TriggerEventInGuiContext(motorSynchRecirculationChanged, new RequestEventArgs(success, obj));
        }

        /// <summary>
        /// Sets the synch recirculation setting.
        /// </summary>
        /// <param name="current">Current value</param>
        /// <param name="synchRecirculation">Synch recirculation setting</param>
        public void SetMotorSynchRecirculation(double current, MotorSynchRecirculations synchRecirculation) {
            // The synch setting is recorded before sending. The other three settings come from
            // their current stored values when the packet is built.
            AddRequestToQueue(new Request(null, new KeyValuePair<double, MotorSynchRecirculations>(current, synchRecirculation),
                () => {
                    lock (objLock) {
                        MotorSynchRecirculation = ((KeyValuePair<double, MotorSynchRecirculations>)currentRequest.Args).Value;
                        currentRequest.Content = CreateMotorControlsRequest(((KeyValuePair<double, MotorSynchRecirculations>)currentRequest.Args).Key,
                                                                            MotorState,
                                                                            MotorStep,
                                                                            MotorDirection,
                                                                            ((KeyValuePair<double, MotorSynchRecirculations>)currentRequest.Args).Value);
                    }

                    return true;
                },
                (o) => {
                    if (o.Count == 3) {
                        if (o[0] == 0x00 && o[1] == 0x00 && o[2] == 0x01) {
                            MotorSynchRecirculation = ((KeyValuePair<double, MotorSynchRecirculations>)currentRequest.Args).Value;
                            OnMotorSynchRecirculationChanged(true, null);
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                    OnMotorSynchRecirculationChanged(false, o);
                }
            ));
        }
        #endregion

        #region CurrentVRef
        /// <summary>
        /// Current VRef
        /// </summary>
        public double CurrentVRef {
            get {
                lock (objLock) {
                    return currentVRef;
                }
            }
            protected set {
                lock (objLock) {
                    currentVRef = value;
                }
            }
        }

        /// <summary>
        /// Compute the raw value for current based on the voltage
        /// </summary>
        /// <param name="val">Voltage to compute from</param>
        /// <returns>Computed current</returns>
        protected int ComputeCurrentValue(double val) {
            // Scale is 1638 counts per volt. For example, 2.5 V gives 4095, the 12-bit maximum.
            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even value.
            return Convert.ToInt32(val * 1638);
        }

        /// <summary>
        /// Raised when the vRef for the motor has changed.
        /// </summary>
        public event RequestEventHandler currentVRefChanged;

        /// <summary>
        /// Action to perform when the vRef for the motor has changed.
        /// </summary>
        protected virtual void OnCurrentVRefChanged(bool success, object obj) {
            TriggerEventInGuiContext(currentVRefChanged, new RequestEventArgs(success, obj));
        }

        /// <summary>
        /// Values outside 0.0 to 2.5 V are dropped silently, with no request and no event. This
        /// keeps the 12-bit field from overflowing.
        /// </summary>
        public void SetCurrentVRef(double vRef) {
            if (vRef < 0.0 || vRef > 2.5) {
                return;
            }

            AddRequestToQueue(new Request(null, vRef,
                () => {
                    int convertedValue;

                    lock (objLock) {
                        // Setting currentWasSet here makes every later controls packet carry the
                        // current field as well.
                        CurrentVRef = (double)currentRequest.Args;
                        currentWasSet = true;
                        convertedValue = ComputeCurrentValue((double)currentRequest.Args);
                        // Current-only packet: command 0x05, then 0x01, then the same 0x40 plus
                        // 12-bit layout used in the controls packet.
                        currentRequest.Content = new byte[] {
                            0x05, 0x01, 0x40, 0x00, 0x00,
                        };

                        currentRequest.Content[3] = (byte)((convertedValue >> 8) & 0x0F);
                        currentRequest.Content[4] = (byte)((convertedValue >> 0) & 0xFF);
                    }

                    return true;
                },
                (rawResponse) => {
                    if (rawResponse.Count == 3) {
                        if (rawResponse[0] == 0x00 && rawResponse[1] == 0x00 && rawResponse[2] == 0x01) {
                            // vRef is captured by the closure. It has the same value as Args,
                            // because both come from this call.
                            CurrentVRef = (double)vRef;
                            OnCurrentVRefChanged(true, null);
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                    OnCurrentVRefChanged(false, o);
                }
            ));
        }
        #endregion

        #region Step counter (Move)
        /// <summary>
        /// Current move step count.
        /// </summary>
        public int MoveStepCount {
            get {
                lock (objLock) {
                    return moveStepCount;
                }
            }
            set {
                lock (objLock) {
                    // The count is clamped to 1..65535 so it always fits the two-byte step field
                    // of the move packet. A zero-step move can never be requested.
                    if (value < 1) {
                        value = 1;
                    }
                    else if (value > 65535) {
                        value = 65535;
                    }

                    moveStepCount = value;
                }
            }
        }
        #endregion

        #region Pulse step
        public void StartPulseStep() {
            AddRequestToQueue(new Request(null, null,
                () => {
                    lock (objLock) {
                        // Fixed pulse-step packet. No stored setting feeds into it.
                        currentRequest.Content = new byte[] { 0x0F, 0x01, 0x00, 0x64, 0x00 };
                    }

                    return true;
                },
                (o) => {
                    if (o.Count == 3) {
                        if (o[0] == 0x00 && o[1] == 0x00 && o[2] == 0x01) {
                            OnPulseStep(true, null);
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                    OnPulseStep(false, o);
                }
            ));
        }

        /// <summary>
        /// Event raised on pulse step
        /// </summary>
        public event RequestEventHandler pulseStep;

        /// <summary>
        /// Action to perform on pulse step.
        /// </summary>
        /// <param name="success">Flag to determine if request was successful</param>
        /// <param name="obj">Object related to event</param>
        protected virtual void OnPulseStep(bool success, object obj) {
            TriggerEventInGuiContext(pulseStep, new RequestEventArgs(success, obj));
        }

        #endregion

        #region Move/count steps

        /// <summary>
        /// Start moving a specified number of steps
        /// </summary>
        public void StartMoveSteps() {
            // The settings are snapshotted under the lock at call time, so later changes to the
            // properties do not alter a move that is already queued.
            StepSpeedConfig moveStepConfig = new StepSpeedConfig();
            lock (objLock) {
                moveStepConfig.TimeBase = TimeBase;
                moveStepConfig.AccelerationRate = AccelerationRate;
                moveStepConfig.PulsePerSecond = PulsePerSecond;
                moveStepConfig.Steps = MoveStepCount;
            }

            AddRequestToQueue(new Request(null, moveStepConfig,
                () => {
                    lock (objLock) {
                        StepSpeedConfig stepConfig = currentRequest.Args as StepSpeedConfig;

                        // compute the encoding for the desired Pulse Per Second
                        int computedPPS = ComputePPSEncoding(stepConfig.PulsePerSecond);
                        // Move packet: command 0x15, a 16-bit period word, then a 16-bit step
                        // count. The PPS and step-count clamps keep both words within 0..65535.
                        currentRequest.Content = new byte[] {
                            0x15,                                           // move steps command
                            (byte)((computedPPS >> 8) & 0xFF),              // MSB of PPS
                            (byte)((computedPPS >> 0) & 0xFF),              // LSB of PPS
                            (byte)((stepConfig.Steps >> 8) & 0xFF),         // MSB of step count
                            (byte)((stepConfig.Steps >> 0) & 0xFF),         // LSB of step count
                        };
                    }

                    return true;
                },
                (o) => {
                    if (o.Count == 3) {
                        if (o[0] == 0x00 && o[1] == 0x00 && o[2] == 0x01) {
                            OnMoveSteps(true, null);
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                    OnMoveSteps(false, o);
                }
            ));
        }

        /// <summary>
        /// Event raised on steps
        /// </summary>
        public event RequestEventHandler moveSteps;

        /// <summary>
        /// Action to perform on steps.
        /// </summary>
        /// <param name="success">Flag to determine if request was successful</param>
        /// <param name="obj">Object related to event</param>
        protected virtual void OnMoveSteps(bool success, object obj) {
            TriggerEventInGuiContext(moveSteps, new RequestEventArgs(success, obj));
        }

        #endregion

        #region Start steps

        /// <summary>
        /// Event raised when the running state has changed
        /// </summary>
        public event EventHandler isRunningChanged;

        /// <summary>
        /// Action to perform when the running state has changed
        /// </summary>
        protected virtual void OnIsRunningChanged() {
            TriggerEventInGuiContext(isRunningChanged);
        }

        /// <summary>
        /// Current motor running state.
        /// </summary>
        public bool IsRunning {
            get {
                lock (objLock) {
                    return isRunning;
                }
            }
            protected set {
                lock (objLock) {
                    isRunning = value;
                    OnIsRunningChanged();
                }
            }
        }
        #endregion

        #region PPS (Pulse Per Second)
        /// <summary>
        /// Current pulse per second count.
        /// </summary>
        public int PulsePerSecond {
            get {
                lock (objLock) {
                    return pulsePerSecond;
                }
            }
            set {
                lock (objLock) {
                    // register = 4,000,000 / desired PPS, with a max of 2kHz (2000)
                    if (value < 62) {
                        // 4,000,000 / 62 = 64,516
                        value = 62;
                    }
                    else if (value > 2000) {
                        value = 2000; // max of 2kHz
                    }

                    pulsePerSecond = value;
                }
            }
        }
        #endregion

        #region Acceleration rate
        /// <summary>
        /// Current acceleration rate
        /// </summary>
        public byte AccelerationRate {
            get {
                lock (objLock) {
                    return accelerationRate;
                }
            }
            set {
                lock (objLock) {
                    accelerationRate = value;
                }
            }
        }
        #endregion

        #region Time base

        /// <summary>
        /// Current time base
        /// </summary>
        public byte TimeBase {
            get {
                lock (objLock) {
                    return timeBase;
                }
            }
            set {
                lock (objLock) {
                    timeBase = value;
                }
            }
        }
        #endregion

        #region Helper functions
        /// <summary>
        /// Helper function to compute the PPS Encoding
        /// </summary>
        /// <param name="pps">The value to convert to ecoded format</param>
        /// <returns>Converted integer value</returns>
        protected int ComputePPSEncoding(int pps) {
            // This is integer division, so the result truncates. For example, 1000 PPS gives 4000
            // = 0x0FA0, and 2000 PPS gives 2000 = 0x07D0. A pps of 0 throws. The PulsePerSecond
            // clamp keeps values in 62..2000.
            return 4000000 / pps;
        }
        #endregion

        #region Step/start/resume

        /// <summary>
        /// Event raised on steps is start/initiated
        /// </summary>
        public event RequestEventHandler stepsStarted;

        /// <summary>
        /// Action to perform when steps have been started/initiated
        /// </summary>
        protected virtual void OnStepsStarted(bool success, object obj) {
            TriggerEventInGuiContext(stepsStarted, new RequestEventArgs(success, obj));
        }

        /// <summary>
        /// Start steps based on a specified PPS
        /// </summary>
        public void StartSteps() {
            // The snapshot is taken at call time; the packet itself is built on the sender thread.
            StepSpeedConfig stepConfig = new StepSpeedConfig();
            lock (objLock) {
                stepConfig.TimeBase = TimeBase;
                stepConfig.AccelerationRate = AccelerationRate;
                stepConfig.PulsePerSecond = PulsePerSecond;
            }

            AddRequestToQueue(new Request(null, stepConfig,
                () => {
                    lock (objLock) {
                        // IsRunning becomes true as soon as the packet is built, before any
                        // acknowledgement. A failed start still leaves it true.
                        IsRunning = true;

                        StepSpeedConfig stepConfig = currentRequest.Args as StepSpeedConfig;

                        // compute the encoding for the desired Pulse Per Second
                        int computedPPS = ComputePPSEncoding(stepConfig.PulsePerSecond);
                        // Start packet: command 0x12, a 16-bit period word, then the acceleration
                        // rate and time base bytes exactly as stored.
                        currentRequest.Content = new byte[] {
                            0x12,                                   // start steps command
                            (byte)((computedPPS >> 8) & 0xFF),      // MSB of PPS
                            (byte)((computedPPS >> 0) & 0xFF),      // LSB of PPS
                            stepConfig.AccelerationRate,
                            stepConfig.TimeBase,
                        };
                    }

                    return true;
                },
                (o) => {
                    if (o.Count == 3) {
                        if (o[0] == 0x00 && o[1] == 0x00 && o[2] == 0x01) {
                            OnStepsStarted(true, null);
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                    OnStepsStarted(false, o);
                }
            ));
        }

        /// <summary>
        /// Event raised on steps is stopped
        /// </summary>
        public event RequestEventHandler stepsStoped;

        /// <summary>
        /// Action to perform when steps have been stopped
        /// </summary>
        protected virtual void OnStepsStoped(bool success, object obj) {
            TriggerEventInGuiContext(stepsStoped, new RequestEventArgs(success, obj));
        }

        /// <summary>
        /// Stop running the current steps
        /// </summary>
        public void StopSteps() {
            StepSpeedConfig stepConfig = new StepSpeedConfig();
            lock (objLock) {
                stepConfig.TimeBase = TimeBase;
                stepConfig.AccelerationRate = AccelerationRate;
                stepConfig.PulsePerSecond = PulsePerSecond;
            }

            AddRequestToQueue(new Request(null, stepConfig,
                () => {
                    lock (objLock) {
                        // IsRunning is cleared before the stop packet is written, whatever the
                        // board replies.
                        IsRunning = false;

                        StepSpeedConfig stepConfig = currentRequest.Args as StepSpeedConfig;

                        // compute the encoding for the desired Pulse Per Second
                        int computedPPS = ComputePPSEncoding(stepConfig.PulsePerSecond);
                        currentRequest.Content = new byte[] {
                            0x13,                                   // stop steps command
                            (byte)((computedPPS >> 8) & 0xFF),      // MSB of PPS
                            (byte)((computedPPS >> 0) & 0xFF),      // LSB of PPS
                            stepConfig.AccelerationRate,
                            stepConfig.TimeBase,
                        };
                    }

                    return true;
                },
                (o) => {
                    if (o.Count == 3) {
                        if (o[0] == 0x00 && o[1] == 0x00 && o[2] == 0x01) {
                            OnStepsStoped(true, null);
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                    OnStepsStoped(false, o);
                }
            ));
        }

        /// <summary>
        /// Event raised on steps are updated
        /// </summary>
        public event RequestEventHandler stepsUpdated;

        /// <summary>
        /// Action to perform when steps have been updated
        /// </summary>
        protected virtual void OnStepsUpdated(bool success, object obj) {
            TriggerEventInGuiContext(stepsUpdated, new RequestEventArgs(success, obj));
        }

        /// <summary>
        /// Update steps during runtime (must be running)
        /// </summary>
        public void UpdateSteps() {
            StepSpeedConfig stepConfig = new StepSpeedConfig();
            lock (objLock) {
                stepConfig.TimeBase = TimeBase;
                stepConfig.AccelerationRate = AccelerationRate;
                stepConfig.PulsePerSecond = PulsePerSecond;
            }

            AddRequestToQueue(new Request(null, stepConfig,
                () => {
                    lock (objLock) {
                        // Returning false skips the request with no write and no event. An update
                        // queued while the motor is stopped vanishes silently.
                        if (!IsRunning) {
                            return false;
                        }

                        StepSpeedConfig stepConfig = currentRequest.Args as StepSpeedConfig;

                        int computedPPS = ComputePPSEncoding(stepConfig.PulsePerSecond);
                        // Update packet: command 0x14, with the same layout as the start packet.
                        currentRequest.Content = new byte[] {
                            0x14,                                                   // update steps command
                            (byte)((computedPPS >> 8) & 0xFF),                      // MSB of PPS
                            (byte)((computedPPS >> 0) & 0xFF),                      // LSB of PPS
                            stepConfig.AccelerationRate,
                            stepConfig.TimeBase,
                        };
                    }

                    return true;
                },
                (o) => {
                    if (o.Count == 3) {
                        if (o[0] == 0x00 && o[1] == 0x00 && o[2] == 0x01) {
                            OnStepsUpdated(true, null);
                            return true;
                        }
                    }
                    return false;
                },
                (o) => {
                    OnStepsUpdated(false, o);
                }
            ));
        }
        #endregion

        #region Serial port
        /// <summary>
        /// Serial port object to interface with the device.
        /// </summary>
        private SerialPort SerialPort {
            get {
                // The lock is taken on the port object itself. The setter replaces that object, so
                // callers that locked the old instance do not exclude callers using the new one.
                lock (serialPort) {
                    return serialPort;
                }
            }
            set {
                lock (serialPort) {
                    serialPort = value;
                }
            }
        }

        /// <summary>
        /// Common function to init serial port object in constructor and in the
        /// static factory method.
        /// </summary>
        /// <param name="sp">SerialPort object instance</param>
        /// <param name="portName">Port name (COM port we wish to connect too e.g. COM15)</param>
        public static void InitSerialPort(SerialPort sp, string portName) {
            sp.PortName = portName;
            sp.BaudRate = SP_BAUD_RATE;
            sp.StopBits = SP_STOP_BITS;
            sp.Parity = SP_PARITY;
            sp.DataBits = SP_DATA_BITS;
            sp.ReadTimeout = SP_READ_TIMEOUT;
            sp.WriteTimeout = SP_WRITE_TIMEOUT;
            sp.Encoding = SP_ENCODING;
        }

        /// <summary>
        /// Close the serial port.
        /// </summary>
        public void CloseSerialPort() {
            try {
                // The disable packet is written directly, ahead of anything still queued, so the
                // motor is switched off before the port closes. Any error during shutdown is
                // ignored.
                byte[] request = CreateMotorControlsRequest(CurrentVRef, MotorStates.Disabled, MotorStep, MotorDirection, MotorSynchRecirculation);
                SendDataViaSerialPort(request);
                // Lets the disable packet go out before the port is closed.
                Thread.Sleep(150);
                SerialPort.Close();
                SerialPort.Dispose();
            } catch (Exception) { }

            lock (requestQueueLock) {
                // Wakes the sender thread after shutdown, and it ends; requests still queued are
                // dropped.
                isClosed = true;
                waitHandle.Set();
            }
        }

        /// <summary>
        /// Name of the port to which we are connected.
        /// </summary>
        public string PortName {
            get {
                lock (serialPort) {
                    return serialPort.PortName;
                }
            }
        }
        #endregion

        #region Request queueing & sending
        /// <summary>
        /// Add a request to the queue.
        /// </summary>
        /// <param name="request"></param>
        private void AddRequestToQueue(Request request) {
            if (request == null) {
                return;
            }

            // Adding to the queue and setting the event happen under the same lock that the sender
            // uses when it resets the event. This way a request can never sit in the queue while
            // the event is reset.
            lock (requestQueueLock) {
                requestQueue.AddLast(request);
                waitHandle.Set();
            }
        }

        /// <summary>
        /// Add a request as first in queue, by passes all other requests
        /// </summary>
        /// <param name="request">Request to be added to queue</param>
        private void AddPriorityRequestToQueue(Request request) {
            if (request == null) {
                return;
            }

            lock (requestQueueLock) {
                // AddFirst puts the request ahead of everything queued, but it cannot interrupt a
                // request that is already being sent.
                requestQueue.AddFirst(request); // first - highest priority
                waitHandle.Set();
            }
        }

        /// <summary>
        /// Flag to determine if we are waiting for a response to a sent request.
        /// </summary>
        protected bool AwaitResponse {
            get {
                lock (awaitResponseLock) {
                    return awaitResponse;
                }
            }
            set {
                lock (awaitResponseLock) {
                    awaitResponse = value;
                }
            }
        }

        /// <summary>
        /// Helper function to send data.
        /// </summary>
        /// <param name="data">Data to send</param>
        /// <returns>Success flag</returns>
        protected bool SendDataViaSerialPort(byte[] data) {
            try {
                // Writes go straight to the port, bypassing the queue and AwaitResponse. A write
                // failure or timeout is reported only as false.
                SerialPort.Write(data, 0, data.Length);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Serial port sending thread function. Pops requests from the queue and sends them.
        /// </summary>
        /// <param name="obj">Not used</param>
        protected void SendRequest(object obj) {
            while (true) {
                // This is a manual-reset event, so it stays signalled and the loop keeps draining
                // until it finds the queue empty and resets it under the queue lock.
                waitHandle.WaitOne();
                if (isClosed) {
                    return;
                }

                // currentRequest is shared with the receive handler. It is replaced here without
                // waiting for the previous reply, so a late reply is parsed by whichever request
                // is current at that moment.
                currentRequest = null;
                lock (requestQueueLock) {
                    if (requestQueue.Count != 0) {
                        currentRequest = requestQueue.First();
                        requestQueue.RemoveFirst();
                    }
                    else {
                        waitHandle.Reset();
                    }
                }

                if (currentRequest == null) {
                    AwaitResponse = false;
                    continue;
                }

                // InitRequest builds Content on this thread. Returning false drops the request
                // without sending it.
                if (currentRequest.InitRequest != null) {
                    if (!currentRequest.InitRequest()) {
                        AwaitResponse = false;
                        continue;
                    }
                }

                // The write happens while holding awaitResponseLock, so the receive handler never
                // parses against a request whose write has not finished. The 100 ms sleep comes
                // after the lock is released, so the reply is parsed while this is still the current
                // request.
                lock (awaitResponseLock) {
                    try {
                        // Bytes left from an earlier reply that was never taken are dropped, so
                        // they cannot spoil the reply to this request.
                        lock (receivedData) {
                            receivedData.Clear();
                        }
                        SerialPort.Write(currentRequest.Content, 0, currentRequest.Content.Length);
                        AwaitResponse = true;
                    } catch {
                        AwaitResponse = false;
                        continue;
                    }
                }
                Thread.Sleep(100); // sleep a bit to allow the device to process function and send back for receive
            }
        }

        /// <summary>
        /// Raised when bytes are received from the serial port.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            lock (dataParseLock) {
                // Bytes are read in chunks of up to three, because acknowledgements are three
                // bytes long. Each chunk is offered to the current request before more bytes are
                // read.
                while (SerialPort.BytesToRead > 0) {
                    // read up to three bytes of the response
                    for (int i = 0; i < 3; ++i) {
                        if (SerialPort.BytesToRead == 0) {
                            break;
                        }

                        try {
                            lock (receivedData) {
                                receivedData.Add((byte)SerialPort.ReadByte());
                            }
                        } catch { break; }
                    }

                    lock (awaitResponseLock) {
                        // Bytes that arrive while no request is outstanding, such as the handshake
                        // reply, are thrown away; so are bytes that arrive while the sender is
                        // between two requests.
                        if (!AwaitResponse || currentRequest == null) {
                            lock (receivedData) {
                                receivedData.Clear();
                            }
                            continue; // no request currently outstanding so discard the response
                        }

                        lock (receivedData) {
                            // If the parser rejects the bytes, they are kept and accumulate with
                            // later bytes. A reply that is not exactly three bytes will then keep
                            // failing until the next request is written, which clears them.
                            if (currentRequest.ParseResponse(receivedData)) {
                                receivedData.Clear();
                                AwaitResponse = false;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Get device port
        /// <summary>
        /// Retrieves the COM port of the motor controller.
        /// </summary>
        /// <returns>The motor controller COM port or null if not found</returns>
        public static string GetDeviceComPort() {
            uint numDevs = 0;

            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
            FTDI ftdi = new FTDI();

            string comPort = null;

            status = ftdi.GetNumberOfDevices(ref numDevs);

            // check for error or any devices
            if (status != FTDI.FT_STATUS.FT_OK || numDevs == 0) {
                return null;
            }

            FTDI.FT_DEVICE_INFO_NODE[] devInfos = new FTDI.FT_DEVICE_INFO_NODE[numDevs];

            try {
                // An exception from the device listing is swallowed. status keeps its earlier
                // FT_OK value, so the check below does not catch that case.
                status = ftdi.GetDeviceList(devInfos);
            } catch { }

            if (status != FTDI.FT_STATUS.FT_OK) {
                return null;
            }
            string serial = null;
            // find the serial number of the motor controller
            for (int i = 0; i < numDevs; ++i) {
                // If several boards match, the last one in the list wins.
                if (!string.IsNullOrEmpty(devInfos[i].Description) && !string.IsNullOrEmpty(devInfos[i].SerialNumber) &&
                    string.Equals(devInfos[i].Description, FTDI_MOTOR_DESCRIPTION, StringComparison.OrdinalIgnoreCase) &&
                    devInfos[i].SerialNumber.StartsWith(FTDI_MOTOR_SERIAL_NUMBER_START)) {

                    serial = devInfos[i].SerialNumber;
                }
            }

            if (string.IsNullOrEmpty(serial)) {
                return null;
            }

            // The device is opened only long enough to ask the driver which COM port it maps to,
            // then closed again. It has to be closed before the COM port can be opened through
            // SerialPort.
            status = ftdi.OpenBySerialNumber(serial);

            if (status != FTDI.FT_STATUS.FT_OK) {
                return null;
            }

            ftdi.GetCOMPort(out comPort);
            ftdi.Close();

            // status still holds the OpenBySerialNumber result here. The result of GetCOMPort
            // itself is not checked; only an empty port name is rejected.
            if (status != FTDI.FT_STATUS.FT_OK || string.IsNullOrEmpty(comPort)) {
                return null;
            }

            return comPort;
        }
        #endregion

        #region Serial communication
        /// <summary>
        /// Heler class to hold request content and functions.
        /// </summary>
        protected class Request {
            /// <summary>
            /// Content may be null at construction because InitRequest fills it in just before
            /// sending. It must not be null when the sender writes it.
            /// </summary>
            public Request(byte[] content, object args, Func<bool> initRequest, Func<List<byte>, bool> parseResponse, Action<object> triggerTimeout) {
                Content = content;
                Args = args;
                InitRequest = initRequest;
                ParseResponse = parseResponse;
                TriggerTimeout = triggerTimeout;
            }

            /// <summary>
            /// Content of the first packet to transmit to device.
            /// </summary>
            public byte[] Content { get; set; }

            /// <summary>
            /// Function to perform setup actions and perform any transmission required to the device.
            /// </summary>
            public Func<bool> InitRequest { get; protected set; }

            /// <summary>
            /// Function to process the response from the device.
            /// </summary>
            public Func<List<byte>, bool> ParseResponse { get; protected set; }

            /// <summary>
            /// Function to handle request timeout.
            /// </summary>
            public Action<object> TriggerTimeout { get; protected set; }

            /// <summary>
            /// Optional parameter used in the functions
            /// </summary>
            public object Args { get; set; }
        }

        /// <summary>
        /// Event args for request results.
        /// </summary>
        public class RequestEventArgs : EventArgs {
            public RequestEventArgs(bool Success, object obj) {
                this.Success = Success;
                Obj = obj;
            }

            public bool Success {
                get;
                private set;
            }

            public object Obj {
                get;
                private set;
            }
        }

        /// <summary>
        /// Handler to be called when a request has completed or failed.
        /// </summary>
        public delegate void RequestEventHandler(Object sender, RequestEventArgs e);
        /// <summary>
        /// Timestamp counter to keep track of request timeouts.
        /// </summary>
        protected Stopwatch requestTimeoutWatch = new Stopwatch();

        /// <summary>
        /// Serial port object to communicate with the device.
        /// </summary>
        private SerialPort serialPort = new SerialPort();

        /// <summary>
        /// Locking object for the request queue.
        /// </summary>
        protected object requestQueueLock = new object();
        /// <summary>
        /// Queue of requests to be processed FIFO.
        /// </summary>
        protected LinkedList<Request> requestQueue = new LinkedList<Request>();

        /// <summary>
        /// Flag to determine if we are waiting for a response to a sent request.
        /// </summary>
        protected bool awaitResponse;
        /// <summary>
        /// Locking object for awaitResponse flag.
        /// </summary>
        protected object awaitResponseLock = new object();

        /// <summary>
        /// Container for data received from the serial port.
        /// </summary>
        protected List<byte> receivedData = new List<byte>();
        /// <summary>
        /// Locking object for processing received serial port data.
        /// </summary>
        protected object dataParseLock = new object();
        #endregion

        #region Synchronized methods
        /// <summary>
        /// Protected helper method for all event invocations. Required to ensure all events correspond with GUI thread.
        /// </summary>
        /// <param name="eventHandler">The event to trigger in the GUI thread</param>
        protected virtual void TriggerEventInGuiContext(EventHandler eventHandler) {
            // Handlers are posted asynchronously when a context exists, so the raising thread
            // never waits on the user-interface thread. Without a context they run inline on the
            // sender or receive thread.
            if (eventHandler != null) {
                if (synchContext != null) {
                    synchContext.Post(delegate (object innerArgs) {
                        eventHandler(this, EventArgs.Empty);
                    }, null);
                }
                else {
                    eventHandler(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Protected helper method for all event invocations. Required to ensure all events correspond with GUI thread.
        /// </summary>
        /// <param name="eventHandler">The event to trigger in the GUI thread</param>
        /// <param name="args">Event args</param>
        protected virtual void TriggerEventInGuiContext(RequestEventHandler eventHandler, RequestEventArgs args) {
            // The args are passed through Post rather than captured, so each posted call gets the
            // args it was raised with.
            if (eventHandler != null) {
                if (synchContext != null) {
                    synchContext.Post(delegate (object innerArgs) {
                        eventHandler(this, (RequestEventArgs)innerArgs);
                    }, args);
                }
                else {
                    eventHandler(this, args);
                }
            }
        }
        #endregion

        #region Protected members

        /// <summary>
        /// Locking object for thread safety access of properties and members.
        /// </summary>
        protected object objLock = new object();

        /// <summary>
        /// Motor state.
        /// </summary>
        protected MotorStates motorState = DEFAULT_MOTOR_STATE;
        /// <summary>
        /// Motor direction.
        /// </summary>
        protected MotorDirections motorDirection = DEFAULT_MOTOR_DIRECTION;
        /// <summary>
        /// Motor step.
        /// </summary>
        protected MotorSteps motorStep = DEFAULT_MOTOR_STEPS;
        /// <summary>
        /// To recirculate or not to recirculate
        /// </summary>
        protected MotorSynchRecirculations motorSynchRecirculation = DEFAULT_MOTOR_SYNCH_RECIRCULATION;

        /// <summary>
        /// Flag to determine if the current (reference vlotage) was set.
        /// </summary>
        protected bool currentWasSet = false;
        /// <summary>
        /// Current of the motor.
        /// </summary>
        protected double currentVRef = DEFAULT_CURRENT_VREF;

        /// <summary>
        /// How many steps we wish to make
        /// </summary>
        protected int moveStepCount = DEFAULT_MOVE_STEP_COUNT;

        /// <summary>
        /// No. of steps per second for the motor.
        /// </summary>
        protected int pulsePerSecond = DEFAULT_PULSES_PER_SECOND;

        /// <summary>
        /// Start & Stop ramp rate and resume ramp rate
        /// </summary>
        protected byte accelerationRate = DEFAULT_ACCELERATION_RATE;

        /// <summary>
        /// Time base
        /// </summary>
        protected byte timeBase = DEFAULT_TIME_BASE;

        /// <summary>
        /// Flag to indicate that we a currently moving our motor or not
        /// </summary>
        protected bool isRunning;

        /// <summary>
        /// For waiting and sending requests from the queue.
        /// </summary>
        protected ManualResetEvent waitHandle;

        /// <summary>
        /// Set by CloseSerialPort; the sender thread ends when it sees it.
        /// </summary>
        private volatile bool isClosed;

        /// <summary>
        /// Request currently being processed
        /// </summary>
        protected Request currentRequest;
        #endregion

        #region Member vars
        /// <summary>
        /// Handles syncronization with the main GUI thread.
        /// </summary>
        private SynchronizationContext synchContext;
        #endregion
    }
}
