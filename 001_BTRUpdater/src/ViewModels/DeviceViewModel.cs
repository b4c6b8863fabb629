/*
 * Presents one firmware-updatable device to the UI. The constructor attaches to the device model's
 * PropertyChanged event and to the install-current-mode mediator message. Device_PropertyChanged
 * then copies device info, state and current firmware into notifying properties. Each change to
 * the version split, the state, the current firmware or the mode reruns UpdateDisplayState, which
 * turns the device state into the DisplayState the view shows. Commands refresh device
 * information, apply the current or selected firmware and log the outcome, show a changelog, or
 * ask the device manager to drop the device. Dispose must be called when the instance is
 * discarded, to detach both subscriptions.
 */
using System;
using System.Management;
using System.Collections.ObjectModel;
using System.Windows.Input;
using GarriRio.Models;
using BTRUpdater.Models;
using BTRUpdater.Models.Log;
using BTRUpdater.MVVM;
using BTRUpdater.ViewModels;

namespace BTRUpdater.ViewModels
{
    public class DeviceViewModel : ViewModelBase, IDisposable
    {
        #region Private Fields
        RelayCommand getDeviceInformationCommand;
        RelayCommand applyCurrentFirmwareCommand;
        RelayCommand applySelectedFirmwareCommand;
        RelayCommand displaySelectedChangelogCommand;
        RelayCommand removeDeviceFromManagerCommand;

        /// <summary>
        /// Mirrors DeviceState == Updating and is set only by the DeviceState setter in this class.
        /// </summary>
        bool isUpdating;

        /// <summary>
        /// Internal so ShellViewModel can find the view model of a removed device by comparing
        /// references.
        /// </summary>
        internal UpdateDeviceModelBase device;

        string portName;
        string serialNumber;
        string firmwareVersion;
        /// <summary>
        /// Split form of the device version. UpdateDisplayState passes it to the current firmware's
        /// FirmwareEqual to decide whether the device is up to date.
        /// </summary>
        Tuple<short, short> firmwareVersionSplit;
        string firmwareBuild;
        string firmwareDate;
        string driveLetter;

        DeviceUpdateStates deviceState;
        DeviceDisplayStates displayState;

        bool updateFirmwareList;
        /// <summary>
        /// Starts as an empty collection, but the constructor swaps in whatever the device model's
        /// FirmwareList returns.
        /// </summary>
        ObservableCollection<FirmwareInfoModel> firmwareList = new ObservableCollection<FirmwareInfoModel>();
        FirmwareInfoModel selectedFirmware;

        /// <summary>
        /// Cached from the device model and used by UpdateDisplayState in the ReadyToUpdate case.
        /// </summary>
        FirmwareInfoModel currentFirmware;
        #endregion

        /// <summary>
        /// Only PortName, the firmware list and the current firmware are read here. Serial number,
        /// version, build, date, drive letter and state keep their defaults until the device raises
        /// a DeviceInfo or State change.
        /// </summary>
        public DeviceViewModel(UpdateDeviceModelBase device)
        {
            this.device = device;
            this.device.PropertyChanged += Device_PropertyChanged;

            PortName = device.Device.PortName;

            FirmwareList = device.FirmwareList;
            CurrentFirmware = device.CurrentFirmware;

            Mediator.Register(AppStateMachine.MSG_INSTALL_CURRENT_FIRMWARE_MODE_CHANGE, ChangeMode);
            // isInstallCurrentMode starts true, so this assignment reruns UpdateDisplayState only
            // when the app-wide mode is false.
            IsInstallCurrentMode = AppStateMachine.InstallCurrentFirmwareMode;
        }


        /// <summary>
        /// The device model's event holds a delegate to this instance. Without unsubscribing, a
        /// view model that is no longer shown would keep receiving device changes and mode
        /// messages.
        /// </summary>
        public void Dispose()
        {
            device.PropertyChanged -= Device_PropertyChanged; // important
            Mediator.Unregister(AppStateMachine.MSG_INSTALL_CURRENT_FIRMWARE_MODE_CHANGE, ChangeMode);
        }




        #region delegates

        /// <summary>
        /// Dispatches on the changed property name. Names other than DeviceInfo, State and
        /// CurrentFirmware are ignored, so a replaced FirmwareList on the model is not picked up.
        /// </summary>
        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DeviceInfo")
            {
                // All six device-info values are copied on each DeviceInfo change. Only the
                // FirmwareVersionSplit setter recomputes the display state; the other setters just
                // notify.
                SerialNumber = (sender as UpdateDeviceModelBase).SerialNumber;
                FirmwareVersion = (sender as UpdateDeviceModelBase).FirmwareVersion;
                FirmwareVersionSplit = (sender as UpdateDeviceModelBase).FirmwareVersionSplit;
                FirmwareBuild = (sender as UpdateDeviceModelBase).FirmwareBuild;
                FirmwareDate = (sender as UpdateDeviceModelBase).FirmwareDate;
                DriveLetter = (sender as UpdateDeviceModelBase).DriveLetter;
            }
            else if (e.PropertyName == "State")
            {
                DeviceState = (sender as UpdateDeviceModelBase).State;
            }
            else if (e.PropertyName == "CurrentFirmware")
            {
                CurrentFirmware = (sender as UpdateDeviceModelBase).CurrentFirmware;
            }
        }

        /// <summary>
        /// Declared async void so the commands can start it without awaiting. A busy device or a
        /// null firmware makes it return before anything is logged. The first tuple item tells
        /// success and the second gives the error reason.
        /// </summary>
        private async void ApplyUpdateAsync(FirmwareInfoModel firmware)
        {
            if (device.IsBusy) return;
            if (firmware == null) return;

            LogModel.Instance.AddMessage("LogMsgUpdateStart", ComDeviceModelBase.GetLogPrefix(PortName));
            var updateResult = await device.ApplyAvailableUpdateAsync(firmware);
            if (updateResult.Item1)
            {
                LogModel.Instance.AddMessage("LogMsgUpdateOk", ComDeviceModelBase.GetLogPrefix(PortName));
            }
            else
            {
                LogModel.Instance.AddMessage("LogMsgUpdateError", ComDeviceModelBase.GetLogPrefix(PortName));
                // Each listed error adds a second, specific message after the generic one. An
                // error value not listed here adds nothing more.
                switch (updateResult.Item2)
                {
                    case UpdateErrors.Busy:
                        LogModel.Instance.AddMessage("LogMsgUpdateErrorBusy", ComDeviceModelBase.GetLogPrefix(PortName));
                        break;
                    case UpdateErrors.DownloadFailed:
                        LogModel.Instance.AddMessage("LogMsgUpdateErrorDownloadFailed", ComDeviceModelBase.GetLogPrefix(PortName));
                        break;
                    case UpdateErrors.FileNotFound:
                        LogModel.Instance.AddMessage("LogMsgUpdateErrorFileNotFound", ComDeviceModelBase.GetLogPrefix(PortName));
                        break;
                    case UpdateErrors.FolderNotCreated:
                        LogModel.Instance.AddMessage("LogMsgUpdateErrorFolderNotCreated", ComDeviceModelBase.GetLogPrefix(PortName));
                        break;
                    case UpdateErrors.NoFirmwareSelected:
                        LogModel.Instance.AddMessage("LogMsgUpdateErrorNoFirmwareSelected", ComDeviceModelBase.GetLogPrefix(PortName));
                        break;
                    case UpdateErrors.NotSpecified:
                        LogModel.Instance.AddMessage("LogMsgUpdateErrorNotSpecified", ComDeviceModelBase.GetLogPrefix(PortName));
                        break;
                    case UpdateErrors.UnzipFailed:
                        LogModel.Instance.AddMessage("LogMsgUpdateErrorUnzipFailed", ComDeviceModelBase.GetLogPrefix(PortName));
                        break;
                    case UpdateErrors.DriveLetterUnknown:
                        LogModel.Instance.AddMessage("LogMsgUpdateErrorDriveLetterUnknown", ComDeviceModelBase.GetLogPrefix(PortName));
                        break;
                }
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each command is built on first access and cached in its field, so later reads return the
        /// same instance.
        /// </summary>
        public ICommand GetDeviceInformationCommand
        {
            get
            {
                return getDeviceInformationCommand ?? (
                    getDeviceInformationCommand = new RelayCommand(o =>
                    {
                        // Not awaited. The result reaches this view model through the device's
                        // DeviceInfo and State change events.
                        device.UpdateDeviceInformationAsync();
                    }));
            }
        }

        public ICommand ApplyCurrentFirmwareCommand
        {
            get
            {
                return applyCurrentFirmwareCommand ?? (
                    applyCurrentFirmwareCommand = new RelayCommand(o =>
                    {
                        // Reads the model's CurrentFirmware directly rather than the cached
                        // CurrentFirmware property.
                        ApplyUpdateAsync(device.CurrentFirmware);
                    }));
            }
        }

        public ICommand ApplySelectedFirmwareCommand
        {
            get
            {
                return applySelectedFirmwareCommand ?? (
                    applySelectedFirmwareCommand = new RelayCommand(o =>
                    {
                        // SelectedFirmware comes from the view's selection. With nothing selected,
                        // ApplyUpdateAsync returns at once.
                        ApplyUpdateAsync(SelectedFirmware);
                    }));
            }
        }

        public ICommand DisplaySelectedChangelogCommand
        {
            get
            {
                return displaySelectedChangelogCommand ?? (
                    displaySelectedChangelogCommand = new RelayCommand(o =>
                    {
                        if (SelectedFirmware != null)
                        {
                            PopupHelper.ShowCustomPopup("ChangeLogWindowTitle", 
                                new ChangelogViewModel(SelectedFirmware));
                        }
                    }));
            }
        }

        public ICommand RemoveDeviceFromManagerCommand
        {
            get
            {
                return removeDeviceFromManagerCommand ?? (
                    removeDeviceFromManagerCommand = new RelayCommand(o =>
                    {
                        // Checks the model's State, not the cached DeviceState. This view model is
                        // taken off the shell's list only by the shell's device-removed handler,
                        // not here.
                        if (device.State != DeviceUpdateStates.Updating && PortName != null)
                        {
                            DeviceManagerModel.Instance.RemoveDevice(PortName);
                        }
                    }));
            }
        }
        #endregion

        #region Properties
        public bool IsUpdating
        {
            get { return isUpdating; }
            set
            {
                if (isUpdating != value)
                {
                    isUpdating = value;
                    NotifyPropertyChanged("IsUpdating");
                }
            }
        }

        /// <summary>
        /// Maps each DeviceState onto the DisplayState of the same name, except ReadyToUpdate. With
        /// install-current mode off, ReadyToUpdate is shown as is. With the mode on, a missing
        /// current firmware gives NoUpdateAvailable, a version match gives DeviceUpToDate and
        /// anything else gives UpdateAvailable. Any state not listed leaves DisplayState as it was.
        /// </summary>
        private void UpdateDisplayState()
        {
            switch (DeviceState)
            {
                case DeviceUpdateStates.DeviceInfoUnknown:
                    DisplayState = DeviceDisplayStates.DeviceInfoUnknown;
                    break;
                case DeviceUpdateStates.RetrievingDeviceInfo:
                    DisplayState = DeviceDisplayStates.RetrievingDeviceInfo;
                    break;
                case DeviceUpdateStates.GetDeviceInfoFailed:
                    DisplayState = DeviceDisplayStates.GetDeviceInfoFailed;
                    break;
                case DeviceUpdateStates.GetDriveLetterFailed:
                    DisplayState = DeviceDisplayStates.GetDriveLetterFailed;
                    break;
                case DeviceUpdateStates.Downloading:
                    DisplayState = DeviceDisplayStates.Downloading;
                    break;
                case DeviceUpdateStates.DownloadFailed:
                    DisplayState = DeviceDisplayStates.DownloadFailed;
                    break;
                case DeviceUpdateStates.Updating:
                    DisplayState = DeviceDisplayStates.Updating;
                    break;
                case DeviceUpdateStates.UpdateSuccessful:
                    DisplayState = DeviceDisplayStates.UpdateSuccessful;
                    break;
                case DeviceUpdateStates.UpdateFailed:
                    DisplayState = DeviceDisplayStates.UpdateFailed;
                    break;
                case DeviceUpdateStates.RebootFailed:
                    DisplayState = DeviceDisplayStates.RebootFailed;
                    break;
                case DeviceUpdateStates.ReadyToUpdate:
                    // Example: the mode is on, the state is ReadyToUpdate, a current firmware is
                    // known and FirmwareEqual returns false for the device's split, so
                    // DisplayState becomes UpdateAvailable.
                    if (!IsInstallCurrentMode) { DisplayState = DeviceDisplayStates.ReadyToUpdate; break; }
                    if (currentFirmware == null) DisplayState = DeviceDisplayStates.NoUpdateAvailable;
                    else if (CurrentFirmware.FirmwareEqual(FirmwareVersionSplit)) DisplayState = DeviceDisplayStates.DeviceUpToDate;
                    else DisplayState = DeviceDisplayStates.UpdateAvailable;
                    break;
            }
        }

        /// <summary>
        /// Mediator callback whose payload must be the boolean mode flag. Setting the property
        /// reruns the display mapping.
        /// </summary>
        public void ChangeMode(object o) { IsInstallCurrentMode = (bool)o; }

        /// <summary>
        /// Notifies on every set without comparing values, as do FirmwareBuild, FirmwareDate and
        /// DriveLetter.
        /// </summary>
        public string PortName 
        {
            get { return portName; }
            set
            {
                portName = value;
                NotifyPropertyChanged("PortName");
            }

        }

        public string SerialNumber
        {
            get { return serialNumber; }
            set
            {
                if (serialNumber != value)
                {
                    serialNumber = value;
                    NotifyPropertyChanged("SerialNumber");
                }
            }
        }

        public string FirmwareVersion
        {
            get { return firmwareVersion; }
            set
            {
                if (firmwareVersion != value)
                {
                    firmwareVersion = value;
                    NotifyPropertyChanged("FirmwareVersion");
                }
            }
        }

        /// <summary>
        /// Tuple does not overload != here, so this compares references. A new tuple holding the
        /// same two numbers still counts as a change and recomputes the display state.
        /// </summary>
        public Tuple<short, short> FirmwareVersionSplit
        {
            get { return firmwareVersionSplit; }
            set
            {
                if (firmwareVersionSplit != value)
                {
                    firmwareVersionSplit = value;
                    UpdateDisplayState();
                    NotifyPropertyChanged("FirmwareVersionSplit");
                }
            }
        }

        public string FirmwareBuild
        {
            get { return firmwareBuild; }
            set
            {
                firmwareBuild = value;
                NotifyPropertyChanged("FirmwareBuild");
            }
        }

        public string FirmwareDate
        {
            get { return firmwareDate; }
            set
            {
                firmwareDate = value;
                NotifyPropertyChanged("FirmwareDate");
            }
        }

        public string DriveLetter
        {
            get { return driveLetter; }
            set
            {
                driveLetter = value;
                NotifyPropertyChanged("DriveLetter");
            }
        }

        /// <summary>
        /// IsUpdating is set and the display state is recomputed before DeviceState itself is
        /// announced.
        /// </summary>
        public DeviceUpdateStates DeviceState
        {
            get { return deviceState; }
            set
            {
                if (deviceState != value)
                {
                    deviceState = value;
                    IsUpdating = value == DeviceUpdateStates.Updating;
                    UpdateDisplayState();
                    NotifyPropertyChanged("DeviceState");
                }
            }
        }

        public DeviceDisplayStates DisplayState
        {
            get { return displayState; }
            set
            {
                if (displayState != value)
                {
                    displayState = value;
                    NotifyPropertyChanged("DisplayState");
                }
            }
        }

        public bool UpdateFirmwareList
        {
            get { return updateFirmwareList; }
            set
            {
                if (updateFirmwareList != value)
                {
                    updateFirmwareList = value;
                    NotifyPropertyChanged("UpdateFirmwareList");
                }
            }
        }

        public ObservableCollection<FirmwareInfoModel>  FirmwareList
        {
            get { return firmwareList; }
            set
            {
                if (firmwareList != value)
                {
                    firmwareList = value;
                    NotifyPropertyChanged("FirmwareList");
                }
            }
        }

        public FirmwareInfoModel SelectedFirmware
        {
            get { return selectedFirmware; }
            set
            {
                if (selectedFirmware != value)
                {
                    selectedFirmware = value;
                    NotifyPropertyChanged("SelectedFirmware");
                }
            }
        }

        /// <summary>
        /// A null or different current firmware changes the ReadyToUpdate outcome, so the display
        /// state is recomputed.
        /// </summary>
        public FirmwareInfoModel CurrentFirmware
        {
            get { return currentFirmware; }
            set
            {
                if (currentFirmware != value)
                {
                    currentFirmware = value;
                    UpdateDisplayState();
                    NotifyPropertyChanged("CurrentFirmware");
                }
            }
        }

        /// <summary>
        /// Defaults to true, and the constructor then loads the app-wide value.
        /// </summary>
        bool isInstallCurrentMode = true;
        /// <summary>
        /// Changed through ChangeMode when the mode message arrives. It is one of the inputs of
        /// UpdateDisplayState.
        /// </summary>
        public bool IsInstallCurrentMode
        {
            get { return isInstallCurrentMode; }
            set
            {
                if (isInstallCurrentMode != value)
                {
                    isInstallCurrentMode = value;
                    UpdateDisplayState();
                    NotifyPropertyChanged("IsInstallCurrentMode");
                }
            }
        }

        #endregion
    }
}
