/*
 * Finds HID devices by enumerating the present HID device interfaces through SetupAPI and keeps
 * those whose path contains both a vendor and a product ID substring, wrapping each path in an
 * HIDReader. Every HIDReader operation opens a new handle to its stored path, writes a 9-byte
 * feature report holding a command byte, reads a feature report back into the same buffer, closes
 * the handle and then decodes bytes of the reply. Register writes report device status codes
 * through the receivedErrorMessage event. SetIntoCDCMode chains a register read, a masked write
 * and a reset. DeviceManagement holds the Win32 declarations and constants these calls use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ReaderManagement
{
	public class HIDReader
	{
		/// <summary>
		/// Device interface path as found by ScanForReader; it is reopened for each exchange, so no
		/// handle outlives a call.
		/// </summary>
		private string m_devPath = "";

		/// <summary>
		/// The path is not checked here; an unusable path only shows up when an exchange fails.
		/// </summary>
		public HIDReader(string devPath)
		{
			m_devPath = devPath;
		}

		/// <summary>
		/// Performs two separate device exchanges, both with command 0x07; a null result from
		/// either is concatenated as empty text.
		/// </summary>
		public override string ToString()
		{
			return "GALNEREL RFID Reader S/N: " + GetSerial() + " FW-Version: " + GetFWVersion();
		}

		/// <summary>
		/// Each exchange is a 9-byte feature report: byte 0 is the report ID (0), byte 1 the
		/// command, then arguments. The reply is read into the same buffer, and byte 1 holds the
		/// result. When the exchange fails (device gone or not opened) an IOException is thrown.
		/// </summary>
		public byte GetConfigRegister(byte num)
		{
			// Desired access 0 with shared read and write opens the device without claiming read
			// or write access; the handle is used only for feature-report calls.
			Microsoft.Win32.SafeHandles.SafeFileHandle h_FileHndl = DeviceManagement.CreateFile(m_devPath, 0, DeviceManagement.FILE_SHARE_READ | DeviceManagement.FILE_SHARE_WRITE, IntPtr.Zero, DeviceManagement.OPEN_EXISTING, 0, 0);
			byte[] n_Resp = new byte[9];
			n_Resp[0] = 0;
			n_Resp[1] = 0x02;
			n_Resp[2] = num;
			bool exchanged = DeviceManagement.HidD_SetFeature(h_FileHndl, n_Resp, 9);
			// GetFeature reads the report whose ID is in byte 0, so byte 0 is set back to 0 before
			// the read.
			n_Resp[0] = 0;
			// The &= keeps a SetFeature failure even if GetFeature succeeds; GetFeature still runs
			// either way.
			exchanged &= DeviceManagement.HidD_GetFeature(h_FileHndl, n_Resp, 9);
			// The handle is closed before the failure check, so it is released on both paths.
			h_FileHndl.Close();
			if (!exchanged)
			{
				throw new System.IO.IOException("HID feature report exchange failed: " + m_devPath);
			}
			return n_Resp[1];
		}

		/// <summary>
		/// Command 0x07 replies with the serial in bytes 1 to 4, least significant byte first.
		/// Returns null when the exchange fails.
		/// </summary>
		public string GetSerial()
		{
			Microsoft.Win32.SafeHandles.SafeFileHandle h_FileHndl = DeviceManagement.CreateFile(m_devPath, 0, DeviceManagement.FILE_SHARE_READ | DeviceManagement.FILE_SHARE_WRITE, IntPtr.Zero, DeviceManagement.OPEN_EXISTING, 0, 0);
			byte[] n_Resp = new byte[9];
			n_Resp[0] = 0;
			n_Resp[1] = 0x07;
			bool exchanged = DeviceManagement.HidD_SetFeature(h_FileHndl, n_Resp, 9);
			n_Resp[0] = 0;
			exchanged &= DeviceManagement.HidD_GetFeature(h_FileHndl, n_Resp, 9);
			h_FileHndl.Close();
			if (!exchanged)
			{
				return null;
			}
			// Arithmetic is done in uint, so all four bytes fit; e.g. bytes 0x39, 0x30, 0, 0 give
			// 12345, formatted "00012345" because D8 pads to at least eight digits.
			return (n_Resp[1] + 256u * (n_Resp[2] + 256u * (n_Resp[3] + 256u * n_Resp[4]))).ToString("D8");
		}

		/// <summary>
		/// Sends the same command as GetSerial; bytes 6 and 5 of the reply hold major and minor.
		/// Returns null when the exchange fails.
		/// </summary>
		public string GetFWVersion()
		{
			Microsoft.Win32.SafeHandles.SafeFileHandle h_FileHndl = DeviceManagement.CreateFile(m_devPath, 0, DeviceManagement.FILE_SHARE_READ | DeviceManagement.FILE_SHARE_WRITE, IntPtr.Zero, DeviceManagement.OPEN_EXISTING, 0, 0);
			byte[] n_Resp = new byte[9];
			n_Resp[0] = 0;
			n_Resp[1] = 0x07;
			bool exchanged = DeviceManagement.HidD_SetFeature(h_FileHndl, n_Resp, 9);
			n_Resp[0] = 0;
			exchanged &= DeviceManagement.HidD_GetFeature(h_FileHndl, n_Resp, 9);
			h_FileHndl.Close();
			if (!exchanged)
			{
				return null;
			}
			// E.g. byte 6 = 2 and byte 5 = 5 give "2.05"; only the minor part is padded to two
			// digits.
			return n_Resp[6] + "." + n_Resp[5].ToString("D2");
		}

		/// <summary>
		/// Command 0x01 with the register number in byte 2 and the value in byte 3; the
		/// Set/GetFeature results are not checked, and the outcome is read only from byte 1 of the
		/// buffer.
		/// </summary>
		public bool SetConfigRegister(byte num, byte value)
		{
			Microsoft.Win32.SafeHandles.SafeFileHandle h_FileHndl = DeviceManagement.CreateFile(m_devPath, 0, DeviceManagement.FILE_SHARE_READ | DeviceManagement.FILE_SHARE_WRITE, IntPtr.Zero, DeviceManagement.OPEN_EXISTING, 0, 0);
			byte[] inBuffer = new byte[9];
			inBuffer[0] = 0;
			inBuffer[1] = 0x01;
			inBuffer[2] = num;
			inBuffer[3] = value;
			DeviceManagement.HidD_SetFeature(h_FileHndl, inBuffer, 9);
			inBuffer[0] = 0;
			DeviceManagement.HidD_GetFeature(h_FileHndl, inBuffer, 9);
			h_FileHndl.Close();
			// Status codes 1 to 3 raise receivedErrorMessage; any other non-zero status returns
			// false without an event.
			if (inBuffer[1] == 0x01)
			{
				OnReceivedErrorMessage(new StringEventArgs("Unspecified error"));
			}
			else if (inBuffer[1] == 0x02)
			{
				OnReceivedErrorMessage(new StringEventArgs("Feature not allowed"));
			}
			else if (inBuffer[1] == 0x03)
			{
				OnReceivedErrorMessage(new StringEventArgs("Illegal access"));
			}
			return (inBuffer[1] == 0x00);
		}

		/// <summary>
		/// Command 0x00 with 0xFA in byte 2; true only when both transfers succeed and the device
		/// answers with status 0 in byte 1.
		/// </summary>
		public bool ResetDevice()
		{
			Microsoft.Win32.SafeHandles.SafeFileHandle h_FileHndl = DeviceManagement.CreateFile(m_devPath, 0, DeviceManagement.FILE_SHARE_READ | DeviceManagement.FILE_SHARE_WRITE, IntPtr.Zero, DeviceManagement.OPEN_EXISTING, 0, 0);
			byte[] inBuffer = new byte[9];
			inBuffer[0] = 0;
			inBuffer[1] = 0x00;
			inBuffer[2] = 0xFA;
			inBuffer[3] = 0x00;
			inBuffer[4] = 0x00;
			inBuffer[5] = 0x00;
			bool exchanged = DeviceManagement.HidD_SetFeature(h_FileHndl, inBuffer, 9);
			inBuffer[0] = 0;
			exchanged &= DeviceManagement.HidD_GetFeature(h_FileHndl, inBuffer, 9);
			h_FileHndl.Close();
			return exchanged && (inBuffer[1] == 0x00);
		}

		/// <summary>
		/// Clears bit 0x40 of register 0 and resets the device. The reset is skipped if the write
		/// fails. Other bits are kept by read-modify-write, so a register 0 that cannot be read
		/// throws the IOException of GetConfigRegister.
		/// </summary>
		public bool SetIntoCDCMode()
		{
			byte value = GetConfigRegister(0);
			// ~0x40 is the int 0xFFFFFFBF and the byte cast keeps the low eight bits, so e.g. a
			// register value 0xC5 is written back as 0x85.
			if (SetConfigRegister(0, (byte)(value & ~0x40)) && ResetDevice())
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns a new list on every call, empty when nothing matches or the device list could
		/// not be obtained, never null.
		/// </summary>
		public static List<HIDReader> ScanForReader()
		{
			List<HIDReader> lst = new List<HIDReader>();
			Guid gHid = new Guid();
			DeviceManagement.HidD_GetHidGuid(ref gHid);
			// Limits the set to devices that are currently present and expose the HID interface
			// class.
			IntPtr h_DevInfo = DeviceManagement.SetupDiGetClassDevs(ref gHid, IntPtr.Zero, IntPtr.Zero, DeviceManagement.DIGCF_PRESENT | DeviceManagement.DIGCF_DEVICEINTERFACE);
			int i = 0;
			DeviceManagement.SP_DEVICE_INTERFACE_DATA d = new DeviceManagement.SP_DEVICE_INTERFACE_DATA();
			if (h_DevInfo != IntPtr.Zero)
			{
				bool ret = true;
				while (ret)
				{
					// cbSize must be set before each enumeration call so the native side accepts
					// the structure.
					d.cbSize = Marshal.SizeOf(d);
					// Enumeration ends when the call returns false for an index past the last
					// interface; i advances on every pass.
					ret = DeviceManagement.SetupDiEnumDeviceInterfaces(h_DevInfo, IntPtr.Zero, ref gHid, i, ref d);
					i++;
					if (ret)
					{
						int size = 0;
						// First call passes no buffer only to learn the required size in size; its
						// false return is expected and is overwritten below.
						ret = DeviceManagement.SetupDiGetDeviceInterfaceDetail(h_DevInfo, ref d, IntPtr.Zero, 0, ref size, IntPtr.Zero);
						IntPtr p_Tmp = IntPtr.Zero;
						p_Tmp = Marshal.AllocHGlobal(size);
						// The native detail struct's cbSize must be its fixed header size, not the
						// buffer size: 8 in a 64-bit process and 4 plus the character size in a
						// 32-bit one.
						Marshal.WriteInt32(p_Tmp, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);
						ret = DeviceManagement.SetupDiGetDeviceInterfaceDetail(h_DevInfo, ref d, p_Tmp, size, ref size, IntPtr.Zero);
						if (ret)
						{
							// The path string starts right after the 4-byte cbSize field.
							IntPtr pDevicePathName = new IntPtr(p_Tmp.ToInt64() + 4);
							string devicePathName = Marshal.PtrToStringAuto(pDevicePathName);
							// Both IDs are matched case-insensitively by lowering the path; a
							// device must contain both substrings.
							if (devicePathName.ToLower().Contains("vid_20db") && devicePathName.ToLower().Contains("pid_0013"))
							{
								lst.Add(new HIDReader(devicePathName));
							}
						}
						// The buffer is freed whether or not the detail call succeeded.
						if (p_Tmp != IntPtr.Zero)
						{
							Marshal.FreeHGlobal(p_Tmp);
						}
					}
				}
				DeviceManagement.SetupDiDestroyDeviceInfoList(h_DevInfo);
			}
			else
			{
				DeviceManagement.SetupDiDestroyDeviceInfoList(h_DevInfo);
				return lst;
			}
			return lst;
		}

		/// <summary>
		/// Raised by SetConfigRegister for device status codes 1 to 3, with this reader as sender.
		/// </summary>
		public event ReaderManagement.StringEventHandler receivedErrorMessage;

		/// <summary>
		/// With no subscribers the null check makes raising a no-op.
		/// </summary>
		protected virtual void OnReceivedErrorMessage(ReaderManagement.StringEventArgs e)
		{
			if (receivedErrorMessage != null) receivedErrorMessage(this, e);
		}
	}

	/// <summary>
	/// Constants and P/Invoke declarations for SetupAPI, hid.dll and kernel32 used by HIDReader.
	/// </summary>
	internal sealed class DeviceManagement
	{
		// Required for the WM_DEVICECHANGE message:
		internal const Int32 DBT_DEVICEARRIVAL = 0x8000; // System detected a new device
		internal const Int32 DBT_DEVICEREMOVECOMPLETE = 0x8004; // Device has been removed
		internal const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5; // Class of devices. This structure is a DEV_BROADCAST_DEVICEINTERFACE structure.
		internal const Int32 DBT_DEVTYP_HANDLE = 6; // File system handle. The dbch_hdevnotify member is the valid member of the union at the end of this structure. This structure is a DEV_BROADCAST_HANDLE structure.
		internal const Int32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
		internal const Int32 DEVICE_NOTIFY_SERVICE_HANDLE = 1;
		internal const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0;
		internal const Int32 WM_DEVICECHANGE = 0x219;

		internal const Int32 DIGCF_PRESENT = 0x2;
		internal const Int32 DIGCF_DEVICEINTERFACE = 0x10;
		internal const Int32 FILE_SHARE_READ = 0x1;
		internal const Int32 FILE_SHARE_WRITE = 0x2;
		internal const UInt32 GENERIC_READ = 0x80000000;
		internal const Int32 GENERIC_WRITE = 0x40000000;
		internal const Int32 INVALID_HANDLE_VALUE = -1;
		internal const Int32 OPEN_EXISTING = 3;

		/// <summary>
		/// Sequential layout keeps the field order identical to the native structure so it can be
		/// passed by ref.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct SP_DEVICE_INTERFACE_DATA
		{
			internal Int32 cbSize;
			internal Guid InterfaceClassGuid;
			internal Int32 Flags;
			internal IntPtr Reserved;
		}

		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern Int32
		SetupDiCreateDeviceInfoList(ref System.Guid ClassGuid, Int32 hwndParent);

		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern Int32
		SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern Boolean
		SetupDiEnumDeviceInterfaces(
		IntPtr DeviceInfoSet,
		IntPtr DeviceInfoData,
		ref Guid InterfaceClassGuid,
		Int32 MemberIndex,
		ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern IntPtr
		SetupDiGetClassDevs(
		ref Guid ClassGuid,
		IntPtr Enumerator,
		IntPtr hwndParent,
		Int32 Flags);

		/// <summary>
		/// Called twice by ScanForReader: once with no buffer to get RequiredSize, then with a
		/// buffer of that size.
		/// </summary>
		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern Boolean SetupDiGetDeviceInterfaceDetail(
			IntPtr DeviceInfoSet,
			ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
			IntPtr DeviceInterfaceDetailData,
			Int32 DeviceInterfaceDetailDataSize,
			ref Int32 RequiredSize,
			IntPtr DeviceInfoData);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern void HidD_GetHidGuid(ref Guid hidGuid);

		/// <summary>
		/// CharSet.Auto marshals the path string in the platform's default character set; the
		/// result is wrapped in a SafeFileHandle that callers close.
		/// </summary>
		[DllImportAttribute("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string lpFileName, UInt32 dwDesiredAccess, Int32 dwShareMode, IntPtr lpSecurityAttributes, Int32 dwCreationDisposition, Int32 dwFlagsAndAttributes, Int32 hTemplateFile);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern Boolean WriteFile(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, Byte[] buffer, Int32 amount, IntPtr written, IntPtr overlapped);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern Int32 GetLastError();

		/// <summary>
		/// ReportBufferLength counts the report ID byte, hence 9 for the 8 data bytes used here.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true)]
		internal static extern Boolean HidD_SetFeature(Microsoft.Win32.SafeHandles.SafeFileHandle HidDeviceObject, Byte[] lpReportBuffer, Int32 ReportBufferLength);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern Boolean HidD_GetFeature(Microsoft.Win32.SafeHandles.SafeFileHandle HidDeviceObject, Byte[] lpReportBuffer, Int32 ReportBufferLength);
	}
}
