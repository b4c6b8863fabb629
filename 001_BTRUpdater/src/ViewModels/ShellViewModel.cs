/*
 * Main window view model. It turns device manager messages into a list of DeviceViewModel objects,
 * tracks whether a scan is running, and forwards mode and language choices to AppStateMachine and
 * LocalizationManager. The constructor registers the three message handlers before touching
 * DeviceManagerModel.Instance, so devices reported by the first scan reach the list. Each
 * DeviceViewModel created here is disposed when its device is removed, which detaches its
 * subscriptions.
 */
using BTRUpdater.MVVM;
using BTRUpdater.Localization;
using BTRUpdaterResources;
using BTRUpdater.Models;
using GarriRio.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace BTRUpdater.ViewModels
{
    /// <summary>
    /// Shell view model; its window title comes from the application name constant unless it is
    /// set. It holds the device list, which follows the device manager's added and removed
    /// messages, and starts the first scan.
    /// </summary>
    public class ShellViewModel : ViewModelBase
    {
        private string applicationName = Defines.APPLICATION_NAME;
        private DeviceViewModel selectedDevice;
        private bool isSearching;
        RelayCommand searchDevicesCommand;
        RelayCommand removeSelectedDeviceCommand;
        RelayCommand removeAllDevicesCommand;

        public ShellViewModel()
        {
            Mediator.Register(DeviceManagerModel.MSG_DEVICE_ADDED, DeviceAdded);
            Mediator.Register(DeviceManagerModel.MSG_DEVICE_REMOVED, DeviceRemoved);
            Mediator.Register(DeviceManagerModel.MSG_SCAN_COMPLETED, ScanCompleted);

            // touching the device manager the first time starts its first scan
            IsSearching = DeviceManagerModel.Instance != null;
        }

        public string ApplicationName
        {
            get { return applicationName; }
            set
            {
                applicationName = value;
                NotifyPropertyChanged("ApplicationName");
            }
        }

        #region Devices
        /// <summary>
        /// The collection reference is fixed. In this class, items change only in DeviceAdded and
        /// DeviceRemoved.
        /// </summary>
        public ObservableCollection<DeviceViewModel> Devices { get; } = new ObservableCollection<DeviceViewModel>();

        public DeviceViewModel SelectedDevice
        {
            get { return selectedDevice; }
            set
            {
                selectedDevice = value;
                NotifyPropertyChanged("SelectedDevice");
            }
        }

        public bool IsSearching
        {
            get { return isSearching; }
            set
            {
                if (isSearching != value)
                {
                    isSearching = value;
                    NotifyPropertyChanged("IsSearching");
                }
            }
        }

        /// <summary>
        /// The message payload is the device model. The new DeviceViewModel subscribes to that
        /// model and to the mode message as it is constructed.
        /// </summary>
        private void DeviceAdded(object device)
        {
            Devices.Add(new DeviceViewModel(device as UpdateDeviceModelBase));
        }

        /// <summary>
        /// Matches by reference against each view model's internal device field, and an unknown
        /// device is ignored. Dispose runs after removal so the removed view model stops listening.
        /// </summary>
        private void DeviceRemoved(object device)
        {
            DeviceViewModel deviceViewModel = Devices.FirstOrDefault(d => d.device == device);
            if (deviceViewModel != null)
            {
                Devices.Remove(deviceViewModel);
                deviceViewModel.Dispose();
            }
        }

        /// <summary>
        /// Clears the searching flag set by the constructor or by SearchDevicesCommand.
        /// </summary>
        private void ScanCompleted(object o)
        {
            IsSearching = false;
        }

        public ICommand SearchDevicesCommand
        {
            get
            {
                return searchDevicesCommand ?? (
                    searchDevicesCommand = new RelayCommand(o =>
                    {
                        // ScanOnce's result can only turn the flag on. If it returns false while a
                        // scan is still marked as running, IsSearching stays true until the
                        // scan-completed message arrives.
                        IsSearching = DeviceManagerModel.Instance.ScanOnce() || IsSearching;
                    }));
            }
        }

        public ICommand RemoveSelectedDeviceCommand
        {
            get
            {
                return removeSelectedDeviceCommand ?? (
                    removeSelectedDeviceCommand = new RelayCommand(o =>
                    {
                        // Delegates to the device's own removal command, so the same guard
                        // applies: nothing happens while that device is updating or has no port
                        // name. With no selection, nothing happens.
                        SelectedDevice?.RemoveDeviceFromManagerCommand.Execute(null);
                    }));
            }
        }

        public ICommand RemoveAllDevicesCommand
        {
            get
            {
                return removeAllDevicesCommand ?? (
                    removeAllDevicesCommand = new RelayCommand(o =>
                    {
                        // Calls the parameterless RemoveDevice overload without checking any
                        // device's state first.
                        DeviceManagerModel.Instance.RemoveDevice();
                    }));
            }
        }
        #endregion

        #region Mode and language
        /// <summary>
        /// DeviceViewModel instances do not watch this property. They follow the mode through the
        /// mode-change mediator message.
        /// </summary>
        public bool InstallCurrentFirmwareMode
        {
            get { return AppStateMachine.InstallCurrentFirmwareMode; }
            set
            {
                AppStateMachine.InstallCurrentFirmwareMode = value;
                NotifyPropertyChanged("InstallCurrentFirmwareMode");
            }
        }

        public IEnumerable<Language> Languages
        {
            get { return LocalizationManager.Instance.Languages; }
        }

        /// <summary>
        /// The language choice lives in the localization manager singleton. This property only
        /// forwards the value and raises the notification.
        /// </summary>
        public CultureInfo CurrentLanguage
        {
            get { return LocalizationManager.Instance.CurrentLanguage; }
            set
            {
                LocalizationManager.Instance.CurrentLanguage = value;
                NotifyPropertyChanged("CurrentLanguage");
            }
        }
        #endregion
    }
}
