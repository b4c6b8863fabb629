using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Xml;

namespace ReaderManagement
{
	public class Manager
	{
		public bool IsUniqueReaderMode { get; private set; }
		public bool IsTagEmulatorMode { get; private set; }
		public bool IsCdcReaderMode { get; set; }

		public string AppDataFolder { get; private set; }
		public string ReaderTypesFilePath { get; private set; }

		public NetworkManager Network { get; private set; }
		public LFManager LF { get; private set; }

		#region Event handling

		private readonly bool SEARCH_SCEMTEC_DEVICES = false;
		private readonly bool SEARCH_SELRETEC_DEVICES = false;

		// listen for a new reader connected
		private ReaderListChangedEventHandler readerListChangedHandler;
		public event ReaderListChangedEventHandler readerListChanged
		{
			add { lock (this) { this.readerListChangedHandler += value; } }
			remove { lock (this) { this.readerListChangedHandler -= value; } }
		}

		private SelretecReaderListChangedEventHandler selretecReaderListChangedHandler;
		public event SelretecReaderListChangedEventHandler selretecReaderListChanged
		{
			add { lock (this) { this.selretecReaderListChangedHandler += value; } }
			remove { lock (this) { this.selretecReaderListChangedHandler -= value; } }
		}

		private ScemtecReaderListChangedEventHandler scemtecReaderListChangedHandler;
		public event ScemtecReaderListChangedEventHandler scemtecReaderListChanged
		{
			add { lock (this) { this.scemtecReaderListChangedHandler += value; } }
			remove { lock (this) { this.scemtecReaderListChangedHandler -= value; } }
		}

		private ScanCompletedEventHandler scanCompletedHandler;
		public event ScanCompletedEventHandler scanCompleted
		{
			add { lock (this) { this.scanCompletedHandler += value; } }
			remove { lock (this) { this.scanCompletedHandler -= value; } }
		}

		private HIDReaderEventHandler newHIDReaderListHandler;
		public event HIDReaderEventHandler newHIDReaderList
		{
			add { lock (this) { this.newHIDReaderListHandler += value; } }
			remove { lock (this) { this.newHIDReaderListHandler -= value; } }
		}

		// Invokes the events
		protected virtual void OnReaderListChanged(ReaderListChangedEventArgs e)
		{
			if (readerListChangedHandler != null)
				context.Post(delegate(object innerArgs) { readerListChangedHandler?.Invoke(this, e); }, e);
		}
		protected virtual void OnSelretecReaderListChanged(SelretecReaderListChangedEventArgs e)
		{
			if (selretecReaderListChangedHandler != null)
				context.Post(delegate(object innerArgs) { selretecReaderListChangedHandler?.Invoke(this, e); }, e);
		}
		protected virtual void OnScemtecReaderListChanged(ScemtecReaderListChangedEventArgs e)
		{
			if (scemtecReaderListChangedHandler != null)
				context.Post(delegate(object innerArgs) { scemtecReaderListChangedHandler?.Invoke(this, e); }, e);
		}
		protected virtual void OnScanCompleted(ScanCompletedEventArgs e)
		{
			if (scanCompletedHandler != null)
				context.Post(delegate(object innerArgs) { scanCompletedHandler?.Invoke(this, e); }, e);
		}
		protected virtual void OnNewHIDReaderList(HIDReaderEventArgs e)
		{
			if (newHIDReaderListHandler != null)
				context.Post(delegate(object innerArgs) { newHIDReaderListHandler?.Invoke(this, e); }, e);
		}
		#endregion
		#region Port scanning

		private readonly int SP_BAUD_RATE = 115200;
		private readonly StopBits SP_STOP_BITS = StopBits.One;
		private readonly int SP_DATA_BITS = 8;
		private readonly int SP_READ_TIMEOUT = 5000;
		private readonly int SP_WRITE_TIMEOUT = 5000;
		private readonly Parity SP_PARITY = Parity.None;
		private readonly Encoding SP_ENCODING = Encoding.ASCII;

		private readonly int SEARCH_CYCLE_COUNT = 50;
		private readonly int SEARCH_CYCLE_WAIT = 50; // milliseconds

		private readonly int SELRETEC_SEARCH_CYCLE_COUNT = 2;
		private readonly int SELRETEC_SEARCH_CYCLE_WAIT = 100; // milliseconds

		private readonly int SCEMTEC_SEARCH_CYCLE_COUNT = 2;
		private readonly int SCEMTEC_SEARCH_CYCLE_WAIT = 1000; // milliseconds

		private readonly string READER_TYPES_FILE_NAME = "ReaderTypes.xml";

		// synchronisation context for posting events
		private SynchronizationContext context = null;

		// scanning status
		private object scanStatusLock = new object(); // synchronisation object
		private bool portScanIsActive = false;
		private bool autoScanIsActive = false;
		private bool isAutoScan = false;

		// each connected port is added to this list
		// and removed again, when the scan is finished for this port
		// when this list is empty, the ScanCompleted event can be signalised
		private List<String> portList = new List<String>();
		private object scanFinishedLock = new object(); // synchronisation object
		private int newReaderCount = 0; // number of readers found by the current scan

		// manages the reader types
		private List<ReaderType> readerTypesList = new List<ReaderType>();
		private static int testReaderCount = 0; // for test readers

		// manages all the connected readers
		private List<RfidReader> rfidReaderList = new List<RfidReader>();
		private List<SelretecReader> selretecReaderList = new List<SelretecReader>();
		private List<ScemtecReader> scemtecReaderList = new List<ScemtecReader>();

		// appDataPath: path to the users application data (e.g. C:\Users\<usrname>\AppData\Roaming\..)
		// set to null, when there are problems with the path
		public Manager(): this(null, false) { }
		public Manager(string appDataPath): this(appDataPath, false, false) { }
		public Manager(string appDataPath, bool uniqueReaderMode): this(appDataPath, uniqueReaderMode, false) { }
		public Manager(string appDataPath, bool uniqueReaderMode, bool tagEmulatorMode): this(appDataPath, uniqueReaderMode, tagEmulatorMode, true) { }
		public Manager(string appDataPath, bool uniqueReaderMode, bool tagEmulatorMode, bool cdcReaderMode)
		{
			context = SynchronizationContext.Current;
			if (context == null)
				context = new SynchronizationContext();
			IsUniqueReaderMode = uniqueReaderMode;
			IsTagEmulatorMode = tagEmulatorMode;
			IsCdcReaderMode = cdcReaderMode && (!tagEmulatorMode) && (!uniqueReaderMode);

			if (!IsTagEmulatorMode)
			{
				if (appDataPath != null)
				{
					AppDataFolder = appDataPath;
					ReaderTypesFilePath = Path.Combine(appDataPath, READER_TYPES_FILE_NAME);
					ReadReaderTypesFromFile();
				}
				else
				{
					AppDataFolder = null;
					ReaderTypesFilePath = null;
					AddDefaultReaderTypesToList();
				}
			}
			else
			{
				AddTagEmulatorTypesToList();
			}
			Network = new NetworkManager(context,this);
			LF = new LFManager(context, this);
		}

		/// <summary>
		/// Scans for a connected reader once and closes
		/// </summary>
		/// <returns>True, if scan has been started</returns>
		public bool ScanOnce()
		{
			lock (scanStatusLock)
			{
				if (portScanIsActive)
					return false;
				else
					portScanIsActive = true;
			}
			new Thread(ScanPorts) { IsBackground = true }.Start(false);
			Thread.Sleep(0); // give the other thread 0ms for creation
			return true;
		}
		public void StartAutoScan()
		{
			lock (scanStatusLock)
			{
				autoScanIsActive = true;
				if (portScanIsActive)
					return;
				else
					portScanIsActive = true;
			}
			new Thread(ScanPorts) { IsBackground = true }.Start(true);
			Thread.Sleep(0); // give the other thread 0ms for creation
		}
		public void StopAutoScan()
		{
			lock (scanStatusLock)
			{
				autoScanIsActive = false;
			}
		}
		private void ScanPorts(object obj)
		{
			lock (scanStatusLock)
			{
				// Only the first scan of a chain receives the caller's flag; every automatic
				// restart passes true, so later ScanCompleted events report an auto scan.
				isAutoScan = (bool)obj;
			}

			if (IsCdcReaderMode)
			{
				OnNewHIDReaderList(new HIDReaderEventArgs(HIDReader.ScanForReader()));
			}

			string[] portNames;
			try
			{
				portNames = SerialPort.GetPortNames();
			}
			catch { portNames = new string[0]; }

			// A new list replaces the old one, which ScanFinished walks under scanFinishedLock;
			// this assignment does not take that lock.
			portList = new List<string>();
			newReaderCount = 0;

			// finish scanning, if there are no ports connected
			if (portNames.Length == 0)
			{
				// With no ports, no ScanOnPort thread will call ScanFinished, so completion and
				// the restart decision have to happen here.
				OnScanCompleted(new ScanCompletedEventArgs(newReaderCount, isAutoScan, true));
				bool restart;
				// Reading autoScanIsActive and clearing portScanIsActive in one lock means
				// StartAutoScan either sees the scan still active and relies on the restart, or
				// sees it idle and starts a new one; it never misses both.
				lock (scanStatusLock)
				{
					restart = autoScanIsActive;
					if (!restart)
						portScanIsActive = false;
				}
				if (restart)
				{
					// restart automatic scan
					Thread.Sleep(250); // restart rescan after 250ms
					// The restart runs on a new thread, so this thread ends instead of nesting
					// calls.
					new Thread(ScanPorts) { IsBackground = true }.Start(true);
				}
			}
			else
			{
				// scanFinishedLock is held while the ports are added, so a port that finishes
				// quickly cannot empty portList while other ports are still being added.
				lock (scanFinishedLock)
				for (int i = 0; i < portNames.Length; i++)
				{
					// ParsePortName may rewrite the entry in place to its bare COMn form; the same
					// rewritten name goes into portList and to the thread, so ScanFinished can
					// match it.
					if (ParsePortName(ref portNames[i]))
					{
						// The name is added before its thread starts, so ScanFinished can find it.
						portList.Add(portNames[i]);
						new Thread(ScanOnPort) { IsBackground = true }.Start(portNames[i]);
						Thread.Sleep(0); // give the other thread 0ms for creation
					}
				}
			}
		}
		private bool SearchReaderOnPort(SerialPort sp)
		{
			try
			{
				// A bare line end first, then a pause, before the identify command is sent.
				sp.Write("\r\n");
				Thread.Sleep(100);
				sp.Write("ATI\r\n");
			}
			catch (Exception) {return false;}
			// wait, if something is sent back from the reader
			string sb = "";
			// 50 cycles of 50 ms gives the reader about 2.5 s to answer before the port counts as
			// empty.
			for (int i = 0; i < SEARCH_CYCLE_COUNT; i++)
			{
				Thread.Sleep(SEARCH_CYCLE_WAIT);

				try
				{
					if (sp.BytesToRead > 0)
						sb += sp.ReadExisting();
				}
				catch (Exception) { }

				// Only complete lines ending in \r are compared; a partial line stays in sb until
				// the rest arrives in a later cycle.
				while (sb.Contains("\r"))
				{
					string compString = sb.Substring(0, sb.IndexOf("\r"));
					sb = sb.Substring(sb.IndexOf("\r") + 1); // cut off the rest of the string
					while ((!string.IsNullOrEmpty(sb)) && (sb[0] == '\n'))
						sb = sb.Substring(1); // delete leading \n characters

					lock (readerTypesList)
					{
						// The first matching type in list order wins, so the broad "galnerel"
						// entry must stay after the more specific GALNEREL names.
						foreach (ReaderType rt in readerTypesList)
						{
							// The match is a case-insensitive substring test: "galnerel" also
							// matches "GALNEREL GmbH - RFID HF OEM Module".
							if (compString.ToUpperInvariant().Contains(rt.SearchString.ToUpperInvariant()))
							{
								newReaderCount++;
								AddReader(sp, rt.Name, rt.AllowSoundPlay, rt.AllowHfPowerSet, rt.DisplayBatteryState);
								// On success the port stays open and belongs to the new
								// RfidReader; only the failure path in ScanOnPort closes it.
								ScanFinished(sp.PortName);
								return true;
							}
						}
					} // lock (readerTypesList)
					
				} // while (sb.Contains("\r"))
			}
			return false;
		}
		private void CloseSerialPort(SerialPort sp)
		{
			try
			{
				sp.Close();
				sp.Dispose();
			}
			catch (Exception) { }
		}
		private bool SearchSelretecReaderOnPort(SerialPort sp)
		{
			if (IsUniqueReaderMode)
				return false;

			// sends command: select_all_transponders
			byte[] command = new byte[6] {
				0x06, // length
				0x00, // address command
				0x52, // command code
				0x00, // mask length
				0xfc, 0xa8 }; // checksum

			try
			{
				sp.Write(command, 0, 6);
			}
			catch { return false; }

			// wait, if something is sent back from the reader
			List<byte> byteList = new List<byte>();
			for (int i = 0; i < SELRETEC_SEARCH_CYCLE_COUNT; i++)
			{
				Thread.Sleep(SELRETEC_SEARCH_CYCLE_WAIT);

				// All waiting bytes are drained each cycle; a read error just leaves what was
				// collected so far.
				try
				{
					while (sp.BytesToRead > 0)
						byteList.Add((byte)sp.ReadByte());
				}
				catch (Exception) {}

				// if something has been recevied, the reader is detected
				if (byteList.Count > 0)
				{
					newReaderCount++;
					AddSelretecReader(sp, "Power reader");
					ScanFinished(sp.PortName);
					return true;
				}
				// Only 5 received bytes are necessary, the
				// rest is cut off every cycle
				if (byteList.Count > 5)
					byteList.RemoveRange(0, byteList.Count - 5);
			}
			return false;
		}
		private bool SearchScemtecReaderOnPort(SerialPort sp)
		{
			if (IsUniqueReaderMode)
				return false;

			// The current DTR and handshake settings are saved so they can be put back when no
			// reader answers.
			bool setDtr = false;
			System.IO.Ports.Handshake setHs;
			try
			{
				setDtr = sp.DtrEnable;
				setHs = sp.Handshake;
				sp.DtrEnable = true;
				sp.Handshake = System.IO.Ports.Handshake.RequestToSend;
			}
			catch
			{
				return false;
			}

			// cancel all running commands
			byte[] escape = new byte[1] {
				0x1b};
			try
			{
				sp.Write(escape, 0, 1);
			}
			catch { }
			// Gives the reader 250 ms to abort whatever it was doing before the state request.
			Thread.Sleep(250);

			// sends command: get device state
			byte[] state = new byte[7] {
				0x02, // stx
				0x31, // "1"
				0x30, // "0"
				0x31, // "1"
				0x39, // "9"
				0x03, // etx
				0x08}; // lrc
			try
			{
				sp.Write(state, 0, 7);
			}
			catch
			{
				try
				{
					sp.DtrEnable = setDtr;
					sp.Handshake = setHs;
				}
				catch { }
				return false;
			}

			// wait, if something is sent back from the reader
			List<byte> byteList = new List<byte>();
			for (int i = 0; i < SCEMTEC_SEARCH_CYCLE_COUNT; i++)
			{
				Thread.Sleep(SCEMTEC_SEARCH_CYCLE_WAIT);

				try
				{
					while (sp.BytesToRead > 0)
					{
						byteList.Add((byte)sp.ReadByte());
					}
				}
				catch (Exception) { }

				// if something has been recevied, the reader is detected
				bool receivedCommand = false;
				// A reply frame is 15 bytes: ACK at j, STX at j+1, 12 serial characters at j+2 to
				// j+13 and ETX at j+14.
				for (int j = 0; j <= byteList.Count-15; j++)
				{
					if ((byteList[j] == 0x06) && (byteList[j + 1] == 0x02) && (byteList[j + 14] == 0x03))
					{
						receivedCommand = true;
						string sn = "";
						for (int k = 0; k < 12; k++)
						{
							try { sn += Convert.ToChar(byteList[j + 2 + k]); }
							catch { receivedCommand = false; }
						}
						// Only serial numbers starting with "1019" are accepted; those four
						// characters are dropped from the stored number, e.g. "1019ABCDEFGH"
						// becomes "ABCDEFGH".
						if ((receivedCommand) && (sn.Substring(0, 4) != "1019"))
							receivedCommand = false;
						if (receivedCommand)
						{
							string snShort = sn.Substring(4);
							newReaderCount++;
							AddScemtecReader(sp, "Scemtec reader", snShort);
							ScanFinished(sp.PortName);
							return true;
						}
					}
				}
				// Only 15 received bytes are necessary, the
				// rest is cut off every cycle
				if (byteList.Count > 15)
					byteList.RemoveRange(0, byteList.Count - 15);
			}

			// reset DtrEnable and Handshake to old values
			try
			{
				sp.DtrEnable = setDtr;
				sp.Handshake = setHs;
			}
			catch { }

			return false;
		}
		private void ScanOnPort(object obj)
		{
			// create port and add properties
			SerialPort sp = new SerialPort();
			InitializePort(sp, (string)obj);

			// Exception thrown, when port at invalid place:
			try {sp.Open();}
			catch (Exception) {}

			// necessary to bypass problems with ACM as SerialPort
			Thread.Sleep(100);

			// A port that failed to open still has to be removed from portList, or ScanCompleted
			// would never fire.
			if (!sp.IsOpen)
			{
				ScanFinished(sp.PortName);
				sp.Dispose();
				return;
			}

			// Each probe that finds a reader calls ScanFinished itself and returns; every other
			// path must call ScanFinished exactly once for the port.
			if (SEARCH_SELRETEC_DEVICES)
				if (SearchSelretecReaderOnPort(sp))
					return;
			if (SEARCH_SCEMTEC_DEVICES)
				if (SearchScemtecReaderOnPort(sp))
					return;
			if (!SearchReaderOnPort(sp))
			{
				CloseSerialPort(sp);
				ScanFinished(sp.PortName);
			}
		}
		private void ScanFinished(string portName)
		{
			lock (scanFinishedLock)
			{
				// The loop returns as soon as the list empties; when other ports remain, it keeps
				// going past the removed entry, which is harmless because the name occurs once.
				for (int i = 0; i < portList.Count; i++)
				{
					if (portList[i] == portName)
					{
						portList.Remove(portName);
						if (portList.Count == 0)
						{
							OnScanCompleted(new ScanCompletedEventArgs(newReaderCount, isAutoScan, true));
							bool restart;
							lock (scanStatusLock)
							{
								restart = autoScanIsActive;
								if (!restart)
									portScanIsActive = false;
							}
							if (restart)
							{
								// restart automatic scan
								Thread.Sleep(250); // restart rescan after 250ms
								// The restart runs on the thread of the last port to finish, while
								// scanFinishedLock is still held.
								ScanPorts(true);
							}
							return;
						}
					}
				}
			}
		}
		private void InitializePort(SerialPort sp, string portName)
		{
			sp.PortName = portName;
			sp.BaudRate = SP_BAUD_RATE;
			sp.StopBits = SP_STOP_BITS;
			sp.Parity = SP_PARITY;
			sp.DataBits = SP_DATA_BITS;
			sp.ReadTimeout = SP_READ_TIMEOUT;
			sp.WriteTimeout = SP_WRITE_TIMEOUT;
			sp.Encoding = SP_ENCODING;
		}
		private bool ParsePortName(ref string portName)
		{
			// GetPortNames can return names with extra characters; only the first COM followed by
			// digits is kept, e.g. "COM12x" becomes "COM12".
			if (!portName.Contains("COM"))
				return false;


			string pattern = "COM\\d+";
			// Instantiate the regular expression object.
			Regex r = new Regex(pattern);
			Match m = r.Match(portName);
			if (m.Success)
			{
				portName = m.Value;
				return true;
			}
			return false;
		}
		#endregion
		#region Management of readerTypes
		/////////////////////////////////
		/// ManageReaderTypes
		/////////////////////////////////
		public void ClearReaderTypesList()
		{
			lock (readerTypesList)
			{
				// The list is emptied in place, so every thread keeps locking the same object.
				readerTypesList.Clear();
			}
		}
		public void AddReaderType(ReaderType newReaderType)
		{
			lock (readerTypesList)
			{
				if (newReaderType != null)
				{
					if (newReaderType.Name != null && newReaderType.SearchString != null)
					{
						// look for existing entries with the same searchstring
						bool found = false;
						foreach (ReaderType rt in readerTypesList)
						{
							// A type whose SearchString exactly matches an existing entry
							// (case-sensitive) is dropped, so the first entry added wins.
							if (newReaderType.SearchString == rt.SearchString)
							{
								found = true;
							}
						}
						// if not found -> add
						if (!found)
							readerTypesList.Add(newReaderType);
					}
				}
			}
		}

		public void AddDefaultReaderTypesToList()
		{
			AddReaderType(new ReaderType("RFID HF OEM Module", "GALNEREL GmbH - RFID HF OEM Module", false, true));
			AddReaderType(new ReaderType("RFID HF MidRange Reader", "GALNEREL GmbH - RFID HF MidRange Reader", true, false));
			AddReaderType(new ReaderType("RFID HF USB ShortRange Reader", "GALNEREL GmbH - RFID HF USB (CDC) ShortRange Reader", false, true));
			AddReaderType(new ReaderType("RFID HF Bluetooth Reader", "GALNEREL GmbH - RFID HF Bluetooth Reader", true, false, true));
			AddReaderType(new ReaderType("RFID HF Tray Reader", "Tray Reader", false, true));
			AddReaderType(new ReaderType("RFID Reader (default)", "galnerel", false, false));
			AddReaderType(new ReaderType("RFID HF Reader", "SYLETRA", true, false));
		}
		public void AddTagEmulatorTypesToList()
		{
			AddReaderType(new ReaderType("Tobrix Tag Emulator", "Tobrix Tag Emulator", false, false));
		}
		public List<ReaderType> GetReaderTypes()
		{
			List<ReaderType> returnList;
			lock (readerTypesList)
			{
				returnList = new List<ReaderType>();
				foreach (ReaderType rt in readerTypesList)
				{
					returnList.Add(rt.Clone() as ReaderType);
				}
			}
			return returnList;
		}

		// filter the XML input
		public bool ReadReaderTypesFromFile()
		{
			if (ReaderTypesFilePath == null)
				return false;
			lock (readerTypesList)
			{
				XmlTextReader reader = null;
				try
				{
					// When no file exists, the defaults are written and then read back below;
					// AddReaderType drops them as duplicates.
					if (!File.Exists(ReaderTypesFilePath))
					{
						// set default list and write a new file
						AddDefaultReaderTypesToList();
						WriteReaderTypesToFile();
					}
					reader = new XmlTextReader(ReaderTypesFilePath);
					// No resolver is set, so external entities and DTDs in the file are not
					// fetched.
					reader.XmlResolver = null;
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element && reader.Name == "ReaderType")
						{
							string name = null, searchString = null;
							bool allowSoundPlay = false, displayBatteryState = false, allowHfPowerSet = false;
							while (reader.MoveToNextAttribute())
							{
								switch (reader.Name)
								{
									case "Name":
										name = reader.Value;
										break;
									case "SearchString":
										searchString = reader.Value;
										break;
									case "AllowSoundPlay":
										allowSoundPlay = Convert.ToBoolean(reader.Value);
										break;
									case "AllowHfPowerSet":
										allowHfPowerSet = Convert.ToBoolean(reader.Value);
										break;
									case "DisplayBatteryState":
										displayBatteryState = Convert.ToBoolean(reader.Value);
										break;
								}
							}
							// An element without a Name attribute is skipped; one without
							// SearchString is dropped by AddReaderType.
							if (name != null)
							{
								ReaderType newRT = new ReaderType(name, searchString, allowSoundPlay, allowHfPowerSet, displayBatteryState);
								AddReaderType(newRT);
							}
						}
					}
					reader.Close();
					return true;
				}
				catch (Exception)
				{
					reader?.Close();
					return false;
				}
			}
		}
		public bool WriteReaderTypesToFile()
		{
			if (ReaderTypesFilePath == null)
				return false;
			lock (readerTypesList)
			{
				if (!CreateAppDataDir())
					return false;
				try
				{
					XmlWriter writer = XmlWriter.Create(ReaderTypesFilePath);
					writer.WriteStartElement("ReaderTypes");
					foreach (ReaderType rt in readerTypesList)
					{
						writer.WriteStartElement("ReaderType");
						writer.WriteAttributeString("Name", rt.Name);
						writer.WriteAttributeString("SearchString", rt.SearchString);
						writer.WriteAttributeString("AllowSoundPlay", rt.AllowSoundPlay.ToString());
						writer.WriteAttributeString("AllowHfPowerSet", rt.AllowHfPowerSet.ToString());
						writer.WriteAttributeString("DisplayBatteryState", rt.DisplayBatteryState.ToString());
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
					writer.Close();
					return true;
				}
				catch (Exception) { return false; }
			}
		}
		private bool CreateAppDataDir()
		{
			try
			{
				if (!Directory.Exists(AppDataFolder))
				{
					Directory.CreateDirectory(AppDataFolder);
				}
				return true;
			}
			catch (Exception) { return false; }
		}
		#endregion
		#region Reader interface

		public int ReaderCount
		{
			get
			{
				int count;
				lock (rfidReaderList)
				{
					count = rfidReaderList.Count;
				}
				return count;
			}
		}

		// create and add a new Reader to terminal and managerList
		public void AddReader(SerialPort sp, string readerType, bool allowSoundPlay, bool allowHfPowerSet, bool displayBatteryState)
		{
			lock (rfidReaderList)
			{
				// Removing first means a rescan of a port replaces its reader instead of adding a
				// second one.
				RemoveReader(sp.PortName); // remove the reader if already added
				// In unique mode a second reader is not added, and its port is closed.
				if (IsUniqueReaderMode && rfidReaderList.Count == 1)
				{
					CloseSerialPort(sp);
					return;
				}
				// create reader
				RfidReader reader = new RfidReader(sp, readerType, allowSoundPlay, allowHfPowerSet, context, IsTagEmulatorMode, displayBatteryState);
				// add to managerList
				rfidReaderList.Add(reader);

				// create EventArgs
				OnReaderListChanged(new ReaderListChangedEventArgs(sp.PortName, ReaderListAction.ReaderAdded, true));
			}
		}
		public void AddSelretecReader(SerialPort sp, string readerType)
		{
			lock (selretecReaderList)
			{
				RemoveSelretecReader(sp.PortName); // remove the reader if already added
				// create reader
				SelretecReader reader = new SelretecReader(sp, readerType, context);
				// add to managerList
				selretecReaderList.Add(reader);

				// create EventArgs
				OnSelretecReaderListChanged(new SelretecReaderListChangedEventArgs(reader, ReaderListAction.ReaderAdded));
			}
		}
		public void AddScemtecReader(SerialPort sp, string readerType, string serialNumber)
		{
			lock (scemtecReaderList)
			{
				RemoveScemtecReader(sp.PortName); // remove the reader if already added
				// create reader
				ScemtecReader reader = new ScemtecReader(sp, readerType, serialNumber, context);
				// add to managerList
				scemtecReaderList.Add(reader);

				// create EventArgs
				OnScemtecReaderListChanged(new ScemtecReaderListChangedEventArgs(reader, ReaderListAction.ReaderAdded));
			}
		}

		// remove the reader on the specified port
		// if portName is null, remove all connected readers
		public void RemoveReader(string portName)
		{
			lock (rfidReaderList)
			{
				if (rfidReaderList.Count == 0)
					return;
				if (portName == null)
				{
					// Walks backwards so RemoveAt does not shift entries still to be visited.
					for (int i = rfidReaderList.Count - 1; i >= 0; i--)
					{
						rfidReaderList[i].CloseSerialPort();
						string pn = rfidReaderList[i].PortName;
						rfidReaderList.RemoveAt(i);

						// create EventArgs
						OnReaderListChanged(new ReaderListChangedEventArgs(pn, ReaderListAction.ReaderRemoved, true));
					}
				}
				// remove the single reader
				else
				{
					// ReaderCount locks rfidReaderList again; this works because Monitor locks are
					// re-entrant on the same thread.
					for (int i = 0; i < ReaderCount; i++)
					{
						if (rfidReaderList[i].PortName == portName)
						{
							rfidReaderList[i].CloseSerialPort();
							string pn = rfidReaderList[i].PortName;
							rfidReaderList.RemoveAt(i);

							// create EventArgs
							OnReaderListChanged(new ReaderListChangedEventArgs(pn, ReaderListAction.ReaderRemoved, true));

							break;
						}
					}
				}
			}
		}
		public void RemoveSelretecReader(string portName)
		{
			lock (selretecReaderList)
			{
				if (selretecReaderList.Count == 0)
					return;

				if (portName == null)
				{
					for (int i = selretecReaderList.Count - 1; i >= 0; i--)
					{
						selretecReaderList[i].CloseSerialPort();
						SelretecReader r = selretecReaderList[i];
						selretecReaderList.RemoveAt(i);

						// create EventArgs
						OnSelretecReaderListChanged(new SelretecReaderListChangedEventArgs(r, ReaderListAction.ReaderRemoved));
					}
				}

				// remove the single reader
				else
				{
					for (int i = 0; i < selretecReaderList.Count; i++)
					{
						if (selretecReaderList[i].PortName == portName)
						{
							selretecReaderList[i].CloseSerialPort();
							SelretecReader r = selretecReaderList[i];
							selretecReaderList.RemoveAt(i);

							// create EventArgs
							OnSelretecReaderListChanged(new SelretecReaderListChangedEventArgs(r, ReaderListAction.ReaderRemoved));
							break;
						}
					}
				}
			}
		}
		public void RemoveScemtecReader(string portName)
		{
			lock (scemtecReaderList)
			{
				if (scemtecReaderList.Count == 0)
					return;

				if (portName == null)
				{
					for (int i = scemtecReaderList.Count - 1; i >= 0; i--)
					{
						scemtecReaderList[i].CloseSerialPort();
						ScemtecReader r = scemtecReaderList[i];
						scemtecReaderList.RemoveAt(i);

						// create EventArgs
						OnScemtecReaderListChanged(new ScemtecReaderListChangedEventArgs(r, ReaderListAction.ReaderRemoved));
					}
				}

				// remove the single reader
				else
				{
					for (int i = 0; i < scemtecReaderList.Count; i++)
					{
						if (scemtecReaderList[i].PortName == portName)
						{
							scemtecReaderList[i].CloseSerialPort();
							ScemtecReader r = scemtecReaderList[i];
							scemtecReaderList.RemoveAt(i);

							// create EventArgs
							OnScemtecReaderListChanged(new ScemtecReaderListChangedEventArgs(r, ReaderListAction.ReaderRemoved));
							break;
						}
					}
				}
			}
		}
		public void CloseAllPorts()
		{
			lock (rfidReaderList)
			{
				for (int i = ReaderCount - 1; i >= 0; i--)
				{
					rfidReaderList[i].CloseSerialPort();
				}
			}
		}
		// debug functions
		public void AddTestReader(string readerType, bool allowSoundPlay, bool allowHfPowerSet, int antennaCount, int tagCount, bool stressTest)
		{
			// Each test reader gets a distinct name "TEST0", "TEST1" and so on, from a counter
			// shared by all Manager instances.
			SerialPort sp = new SerialPort("TEST" + testReaderCount++);
			lock (rfidReaderList)
			{
				// create reader
				RfidReader reader = new RfidReader(sp, readerType, allowSoundPlay, allowHfPowerSet, context, antennaCount, tagCount, stressTest);
				// add to managerList
				rfidReaderList.Add(reader);
				// create EventArgs
				OnReaderListChanged(new ReaderListChangedEventArgs(sp.PortName, ReaderListAction.ReaderAdded, true));
			}
		}
		/////////////////////////////////
		/// Access readers
		/////////////////////////////////

		// Returns the device infos of the reader on the specified port
		// Returns null, if reader is not connected on this port
		public RfidReaderInfos GetReaderInfos(string portName)
		{
			lock (rfidReaderList)
			{
				for (int i = 0; i < ReaderCount; i++)
				{
					if (rfidReaderList[i].PortName == portName)
						return rfidReaderList[i].Infos;
				}
				return null;
			}
		}

		// returns the tag lists of all the connected readers
		public List<RfidTag>[] GetAllTags()
		{
			lock (rfidReaderList)
			{
				// An empty reader list returns null, not an empty array.
				if (rfidReaderList.Count == 0)
					return null;
				List<RfidTag>[] tagArray = new List<RfidTag>[rfidReaderList.Count];
				for (int i = 0; i < rfidReaderList.Count; i++)
				{
					tagArray[i] = rfidReaderList[i].GetTagList();
				}
				return tagArray;
			}
		}

		// access by port name
		public RfidReader GetReader(string portName)
		{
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

		#endregion
	}
}
