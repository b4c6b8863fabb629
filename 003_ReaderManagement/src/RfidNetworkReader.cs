/*
 * Represents a reader reached through a NetworkManager, building on RfidReader; its tag list is
 * fetched from that manager under a key formed from the serial number. Each property guards its
 * own field with its own lock object, so single reads and writes are serialized per value, but
 * updates spanning several properties are not atomic as a group.
 */
using System.Collections.Generic;

namespace ReaderManagement
{
	public class RfidNetworkReader : RfidReader
	{
		/// <summary>
		/// Read and written only through MyNetworkManager, under myNetworkManagerLock.
		/// </summary>
		private NetworkManager myNetworkManager;
		private bool valid;
		private object myNetworkManagerLock = new object();
		private string deviceBridge = "";
		private object deviceBridgeLock = new object();
		private string hardwareRevision = "";
		private object hardwareRevisionLock = new object();
		private string deviceBridgeId = "";
		private object deviceBridgeIdLock = new object();
		private string displayContent = "";
		private object displayContentLock = new object();
		private object validLock = new object();

		/// <summary>
		/// Stores the manager through the locked setter.
		/// </summary>
		public RfidNetworkReader(NetworkManager networkManager)
		{
			MyNetworkManager = networkManager;
		}

		/// <summary>
		/// Leaves the manager null until MyNetworkManager is set; GetTagList then throws a
		/// NullReferenceException.
		/// </summary>
		public RfidNetworkReader()
		{

		}

		public void SetScanMode(short scanMode)
		{

		}

		public void SetPower(short power)
		{

		}

		public void PlaySound(short duration)
		{

		}

		public void UpdateReaderInfo()
		{

		}

		public void UpdateAntennaCount()
		{

		}

		public void ActivateAntenna(short index)
		{

		}

		public void UpdateRfFieldStatus()
		{

		}

		public void SetRfFieldStatus(short status)
		{

		}

		public List<RfidTag> GetTagList()
		{
			// The key is "RR" followed by the inherited SerialNumber, e.g. "00012345" gives
			// "RR00012345"; the lock is released once the getter returns, so the manager may be
			// replaced before the call runs.
			return MyNetworkManager.CreateTagList("RR" + SerialNumber);
		}

		public NetworkManager MyNetworkManager
		{
			get
			{
				// Each property has its own lock, so threads touching different properties do not
				// block each other.
				lock (myNetworkManagerLock)
				{
					return myNetworkManager;
				}
			}
			set
			{
				lock (myNetworkManagerLock)
				{
					myNetworkManager = value;
				}
			}
		}

		public string DeviceBridge
		{
			get
			{
				lock (deviceBridgeLock)
				{
					return deviceBridge;
				}
			}
			set
			{
				lock (deviceBridgeLock)
				{
					deviceBridge = value;
				}
			}
		}

		public string HardwareRevision
		{
			get
			{
				lock (hardwareRevisionLock)
				{
					return hardwareRevision;
				}
			}
			set
			{
				lock (hardwareRevisionLock)
				{
					hardwareRevision = value;
				}
			}
		}

		public string DeviceBridgeId
		{
			get
			{
				lock (deviceBridgeIdLock)
				{
					return deviceBridgeId;
				}
			}
			set
			{
				lock (deviceBridgeIdLock)
				{
					deviceBridgeId = value;
				}
			}
		}

		public string DisplayContent
		{
			get
			{
				lock (displayContentLock)
				{
					return displayContent;
				}
			}
			set
			{
				lock (displayContentLock)
				{
					displayContent = value;
				}
			}
		}

		/// <summary>
		/// Defaults to false until set.
		/// </summary>
		public bool Valid
		{
			get
			{
				lock (validLock)
				{
					return valid;
				}
			}
			set
			{
				lock (validLock)
				{
					valid = value;
				}
			}
		}
	}
}
