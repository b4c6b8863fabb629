/*
 * Loads motor settings from an XML file into a DRV8811 instance and then sends them to the board.
 * SetConfigFromFile scans for the first DRV8811Config element and reads its attributes into locals
 * that start at the DEFAULT_ values. A value that cannot be parsed or falls outside its range is
 * dropped. All nine values are then written to the properties, and a VRef request and a
 * motor-controls request are queued on the shared request queue. StepSpeedConfig is a snapshot of
 * speed settings that the step methods pass along with their queued requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ReaderManagement.Devices.DRV8811EVM {
    public partial class DRV8811 {
        /// <summary>
        /// Second item of the pair returned by SetConfigFromFile: None on success, FileNotFound
        /// when the path does not exist, and IOException when any exception is thrown while reading
        /// or applying the file.
        /// </summary>
        public enum BackupErrors {
            None,
            FileNotFound,
            FileFormatInvalid,
            IOException
        }

        /// <summary>
        /// Helper class to store step, timebase, pps, acceleration rate
        /// </summary>
        protected class StepSpeedConfig {
            /// <summary>
            /// The step methods fill this under objLock and pass it as a request's Args. The bytes
            /// built later on the sender thread therefore use the values seen when the request was
            /// queued, not any set since. Steps is read only by StartMoveSteps.
            /// </summary>
            public int PulsePerSecond { get; set; }
            public byte AccelerationRate { get; set; }
            public byte TimeBase { get; set; }
            public int Steps { get; set; }
        }


        /// <summary>
        /// Set the DRV8811 EVM state and configuration based off values in a xml configuration
        /// </summary>
        /// <param name="filePath">Path where configuration file is located</param>
        public KeyValuePair<bool, BackupErrors> SetConfigFromFile(string filePath) {
            // Declared outside the try so the catch can close a reader that was opened before an
            // exception; it stays null if the reader constructor throws.
            XmlTextReader textReader = null;
            try {
                if (!File.Exists(filePath)) {
                    return new KeyValuePair<bool, BackupErrors>(false, BackupErrors.FileNotFound);
                }

                textReader = new XmlTextReader(filePath);
                // With no resolver, DTDs or external entities named in the file are not fetched.
                textReader.XmlResolver = null;
                while (textReader.Read()) {
                    if (textReader.NodeType == XmlNodeType.Element) {
                        // Only the first DRV8811Config element is used, because the break below
                        // ends the scan; the name is matched case-sensitively.
                        if (textReader.Name == "DRV8811Config") {

                            // Each setting starts at its default. An attribute that is missing,
                            // misspelled or has an unknown value therefore resets that setting to
                            // the default instead of keeping the instance's current value.
                            MotorStates state = DEFAULT_MOTOR_STATE;
                            MotorDirections direction = DEFAULT_MOTOR_DIRECTION;
                            MotorSteps steps = DEFAULT_MOTOR_STEPS;
                            MotorSynchRecirculations synch = DEFAULT_MOTOR_SYNCH_RECIRCULATION;
                            double vRef = DEFAULT_CURRENT_VREF;
                            int moveSteps = DEFAULT_MOVE_STEP_COUNT;
                            int pps = DEFAULT_PULSES_PER_SECOND;
                            byte acceleration = DEFAULT_ACCELERATION_RATE;
                            byte timeBase = DEFAULT_TIME_BASE;

                            // Only the element's attributes are read; child elements are ignored,
                            // and unknown attribute names fall to the default case.
                            while (textReader.MoveToNextAttribute()) {
                                switch (textReader.Name) {
                                    case "MotorState":
                                        if (textReader.Value == "Enabled") {
                                            state = MotorStates.Enabled;
                                        }
                                        else if (textReader.Value == "Disabled") {
                                            state = MotorStates.Disabled;
                                        }

                                        break;
                                    case "MotorDirection":
                                        if (textReader.Value == "Forward") {
                                            direction = MotorDirections.Forward;
                                        }
                                        else if (textReader.Value == "Reverse") {
                                            direction = MotorDirections.Reverse;
                                        }

                                        break;
                                    case "MotorSteps":
                                        // Both the fraction and the word are accepted: "1/4" and
                                        // "Quarter" both give Quarter, while "quarter" matches
                                        // nothing and leaves Full.
                                        if (textReader.Value == "1/8" || textReader.Value == "Eighth") {
                                            steps = MotorSteps.Eighth;
                                        }
                                        else if (textReader.Value == "1/4" || textReader.Value == "Quarter") {
                                            steps = MotorSteps.Quarter;
                                        }
                                        else if (textReader.Value == "1/2" || textReader.Value == "Half") {
                                            steps = MotorSteps.Half;
                                        }
                                        else if (textReader.Value == "1" || textReader.Value == "Full") {
                                            steps = MotorSteps.Full;
                                        }

                                        break;
                                    case "MotorSynchRecirculation":
                                        if (textReader.Value == "Enabled") {
                                            synch = MotorSynchRecirculations.Enabled;
                                        }
                                        else if (textReader.Value == "Disabled") {
                                            synch = MotorSynchRecirculations.Disabled;
                                        }

                                        break;
                                    case "CurrentVref":
                                        try {
                                            // The file holds a dotted decimal, whatever the culture.
                                            vRef = Convert.ToDouble(textReader.Value, System.Globalization.CultureInfo.InvariantCulture);
                                            // Uses the same 0 to 2.5 range that SetCurrentVRef
                                            // enforces, so the request queued at the end is not
                                            // dropped by that range check; e.g. "2.6" falls back
                                            // to 0.0.
                                            if (vRef < 0.0 || vRef > 2.5) {
                                                vRef = DEFAULT_CURRENT_VREF;
                                            }
                                            else {
                                                currentVRef = Math.Round(vRef, 2);
                                            }

                                        }
                                        catch {
                                            vRef = DEFAULT_CURRENT_VREF;
                                        }

                                        break;
                                    case "MoveStepCount":
                                        try {
                                            // Convert.ToInt32 uses the current culture, unlike the
                                            // VRef parse; empty or non-numeric text throws and
                                            // falls back to the default.
                                            moveSteps = Convert.ToInt32(textReader.Value);
                                            // Out-of-range values are replaced by the default
                                            // rather than clamped as the MoveStepCount setter
                                            // would: "70000" gives 1, not 65535.
                                            if (moveSteps < 1 || moveSteps > 65535) {
                                                moveSteps = DEFAULT_MOVE_STEP_COUNT;
                                            }
                                        }
                                        catch {
                                            moveSteps = DEFAULT_MOVE_STEP_COUNT;
                                        }

                                        break;
                                    case "PulsesPerSecond":
                                        try {
                                            pps = Convert.ToInt32(textReader.Value);
                                            // 62 is the floor because the encoded value 4,000,000
                                            // / pps is sent as two bytes (4,000,000 / 62 =
                                            // 64,516). An out-of-range value such as "50" becomes
                                            // 1000 here, not 62.
                                            if (pps < 62 || pps > 2000) {
                                                pps = DEFAULT_PULSES_PER_SECOND;
                                            }
                                        }
                                        catch {
                                            pps = DEFAULT_PULSES_PER_SECOND;
                                        }

                                        break;
                                    case "AccelerationRate":
                                        try {
                                            // Convert.ToByte throws for text outside 0 to 255, so
                                            // "300" falls back to 50; no further range check is
                                            // applied.
                                            acceleration = Convert.ToByte(textReader.Value);
                                        }
                                        catch {
                                            acceleration = DEFAULT_ACCELERATION_RATE;
                                        }
                                        break;

                                    case "TimeBase":
                                        try {
                                            timeBase = Convert.ToByte(textReader.Value);
                                        }
                                        catch {
                                            timeBase = DEFAULT_TIME_BASE;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }

                            // These setters only store values, and MotorState also raises
                            // motorStateChanged; nothing reaches the board until the two requests
                            // below are queued.
                            CurrentVRef = vRef;
                            MotorDirection = direction;
                            MotorStep = steps;
                            MotorSynchRecirculation = synch;
                            MotorState = state;
                            MoveStepCount = moveSteps;
                            PulsePerSecond = pps;
                            AccelerationRate = acceleration;
                            TimeBase = timeBase;
                            // Queued before SetMotorState so that, taken in order by the sender
                            // thread, the VRef request's init sets currentWasSet first. The
                            // motor-controls request built next then carries the current bytes as
                            // well.
                            SetCurrentVRef(vRef);
                            SetMotorState();

                            break;
                        }
                    }
                }

                // The reader is closed on the success path, including when no DRV8811Config
                // element is found (that case still reports success), and in the catch below.
                textReader.Close();
                return new KeyValuePair<bool, BackupErrors>(true, BackupErrors.None);
            }
            catch (Exception) {
                // Null-conditional because the exception may come before the reader exists.
                textReader?.Close();
                return new KeyValuePair<bool, BackupErrors>(false, BackupErrors.IOException);
            }
        }
    }
}
