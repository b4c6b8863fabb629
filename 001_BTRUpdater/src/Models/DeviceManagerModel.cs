/*
 * Keeps the application's list of connected readers in step with a reader manager and broadcasts
 * the changes. A single lazily created instance subscribes to the manager's list-changed and
 * scan-completed events. It wraps each added reader in a BTRUpdateDeviceModel stored under its
 * port name, and announces additions, removals and finished scans through the Mediator.
 * Optionally, a WMI watcher on volume changes removes the device whose drive disappeared, with
 * that work posted to the context captured at creation.
 */
using BTRUpdater.MVVM;
using BTRUpdater.Models.Log;
using GarriRio.Interfaces;
using GarriRio.Models;
using GarriRio.Models.Devices;
using BTRUpdaterResources;
using ReaderManagement;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Management;

namespace BTRUpdater.Models
{
    public class DeviceManagerModel : ModelBase, IDisposable
    {
        private static DeviceManagerModel instance = null;
        /// <summary>
        /// Captured in the constructor; WMI handlers post their work here so the Devices dictionary
        /// is changed on the creating thread.
        /// </summary>
        private SynchronizationContext synchronizationContext = null;

        public static readonly string MSG_SCAN_COMPLETED = "DEVICE_MANAGER_MODEL_SCAN_COMPLETED";
        public static readonly string MSG_DEVICE_ADDED = "DEVICE_MANAGER_MODEL_DEVICE_ADDED";
        public static readonly string MSG_DEVICE_REMOVED = "DEVICE_MANAGER_MODEL_DEVICE_REMOVED";

        private DeviceManagerModel()
        {
            DeviceManager = new Manager(Defines.APPLICATION_FOLDER_PATH);
            Devices = new Dictionary<string, UpdateDeviceModelBase>();

            // Handlers are attached before the ScanOnce call at the end of the constructor, so
            // readers reported by that scan reach them.
            DeviceManager.readerListChanged += DeviceManager_readerListChanged;
            DeviceManager.scanCompleted += DeviceManager_scanCompleted;

            synchronizationContext = SynchronizationContext.Current;

            if (Defines.REMOVE_DEVICE_ON_DRIVE_LOST)
            {
                WqlEventQuery eventQuery = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent");
                wmiEventWatcher = new ManagementEventWatcher(eventQuery);
                wmiEventWatcher.EventArrived += WmiEventWatcher_EventArrived;
                wmiEventWatcher.Start();
            }

            ScanOnce();
        }

        public void Dispose()
        {
            DeviceManager.readerListChanged -= DeviceManager_readerListChanged;
            DeviceManager.scanCompleted -= DeviceManager_scanCompleted;
            wmiEventWatcher?.Stop();
        }

        /// <summary>
        /// First access creates the model and starts a scan, so it belongs on the thread whose
        /// SynchronizationContext should receive posted removals.
        /// </summary>
        public static DeviceManagerModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DeviceManagerModel();
                }

                return instance;
            }
        }

        private void WmiEventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if(e == null || e.NewEvent == null)
            {
                return;
            }

            try
            {
                // EventType 3 of Win32_VolumeChangeEvent marks a volume removal; other event types
                // are ignored, and any error reading the event is swallowed.
                if (e.NewEvent["EventType"].ToString() == "3")
                {
                    synchronizationContext.Post(o =>
                    {
                        RemoveDeviceWithDriveLetter(e.NewEvent["DriveName"].ToString());
                    }, null);
                }
            }
            catch
            {

            }
        }

        private ManagementEventWatcher wmiEventWatcher = null;

        private Manager DeviceManager { get; set; }

        public Dictionary<string, UpdateDeviceModelBase> Devices
        {
            get;
            private set;
        }

        /// <summary>
        /// Logs the start only when the manager accepted the scan; the result is returned either
        /// way.
        /// </summary>
        public bool ScanOnce()
        {
            bool result = DeviceManager.ScanOnce();
            if (result)
            {
                LogModel.Instance.AddMessage("LogMsgScanOnceStart");
            }
            return result;
        }

        public void RemoveDevice(string portName = null)
        {
            DeviceManager.RemoveReader(portName);
        }

        /// <summary>
        /// The match is case-insensitive, so "e:" finds a device stored with "E:". Only the first
        /// matching device is removed, and a null name does nothing.
        /// </summary>
        private void RemoveDeviceWithDriveLetter(string driveLetter)
        {
            if (driveLetter == null)
            {
                return;
            }

            foreach(var item in Devices)
            {
                if (item.Value.DriveLetter != null && item.Value.DriveLetter.Equals(driveLetter, StringComparison.InvariantCultureIgnoreCase))
                {
                    RemoveDevice(item.Value.Device.PortName);
                    return;
                }
            }
        }

        private void DeviceManager_readerListChanged(object sender, ReaderListChangedEventArgs e)
        {
            if (ReaderListAction.ReaderAdded == e.action)
            {
                // A reader the manager cannot return for the port is skipped without logging.
                RfidReader reader = (sender as Manager).GetReader(e.portName);
                if (reader == null)
                {
                    return;
                }
                LogModel.Instance.AddMessage("LogMsgDeviceFound", ComDeviceModelBase.GetLogPrefix(e.portName));

                BTRUpdateDeviceModel device = new BTRUpdateDeviceModel(new BTRDeviceModel(reader), UpdateManagerModel.Instance, false);
                // Keyed by the reader's port name, so each port holds at most one device and Add
                // throws if the port is already present.
                Devices.Add(reader.PortName, device);
                Mediator.NotifyColleagues(MSG_DEVICE_ADDED, device);
            }
            else if (ReaderListAction.ReaderRemoved == e.action)
            {
                UpdateDeviceModelBase remDevice;
                // Only ports with a stored device are removed and announced; the removed model is
                // sent as the payload so listeners can drop their own references to it.
                if (Devices.TryGetValue(e.portName, out remDevice))
                {
                    if (Devices.Remove(e.portName))
                    {
                        LogModel.Instance.AddMessage("LogMsgDeviceRemoved", ComDeviceModelBase.GetLogPrefix(e.portName));
                        Mediator.NotifyColleagues(MSG_DEVICE_REMOVED, remDevice);
                    }
                }
            }
        }

        private void DeviceManager_scanCompleted(object sender, ScanCompletedEventArgs e)
        {
            LogModel.Instance.AddMessage("LogMsgScanFinished");
            Mediator.NotifyColleagues(MSG_SCAN_COMPLETED, null);
        }
    }
}
