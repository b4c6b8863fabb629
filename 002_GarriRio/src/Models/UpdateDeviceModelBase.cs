/*
 * Abstract per-device model that pairs a connected device with the shared update manager. The
 * constructor takes the manager's FirmwareList collection instance and its CurrentFirmware, then
 * subscribes to the manager's PropertyChanged so later CurrentFirmware changes are mirrored. The
 * list needs no handler, because the manager clears and refills that same collection in place.
 * Serial number, version, build, date, drive letter and State are public settable properties,
 * IsBusy is computed from State, and the two abstract methods are left for subclasses.
 */
using GarriRio.Interfaces;
using GarriRio.MVVM;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;


namespace GarriRio.Models
{
    public abstract class UpdateDeviceModelBase : ModelBase
    {
        private string serialNumber;
        private string firmwareVersion;
        private Tuple<Int16, Int16> firmwareVersionSplit;
        private string firmwareBuild;
        private string firmwareDate;
        private string driveLetter;
        private DeviceUpdateStates state;
        private bool updateFirmwareList;
        private ObservableCollection<FirmwareInfoModel> firmwareList = new ObservableCollection<FirmwareInfoModel>();
        private FirmwareInfoModel currentFirmware;

        /// <summary>
        /// updateManager must not be null, since it is dereferenced at once; the subscription is
        /// made only after the initial values are copied.
        /// </summary>
        public UpdateDeviceModelBase(IComDevice device, UpdateManagerModel updateManager, bool updateFirmwareList = false)
        {
            Device = device;
            UpdateManager = updateManager;
            UpdateFirmwareList = updateFirmwareList;
            FirmwareList = UpdateManager.FirmwareList;
            CurrentFirmware = UpdateManager.CurrentFirmware;
            UpdateManager.PropertyChanged += UpdateManager_PropertyChanged;
        }

        private void UpdateManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                // nameof yields "CurrentFirmware", the same name the manager raises for its own
                // property, so this case matches the manager's notification.
                case nameof(CurrentFirmware):
                    // Assigning through the device's setter raises the device's own
                    // PropertyChanged only when the reference actually changed.
                    CurrentFirmware = (sender as UpdateManagerModel).CurrentFirmware;
                    break;
            }
        }

        /// <summary>
        /// Has no backing field; true only in RetrievingDeviceInfo or Updating.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return (State == DeviceUpdateStates.RetrievingDeviceInfo || State == DeviceUpdateStates.Updating);
            }
        }

        public IComDevice Device { get; private set; }

        public UpdateManagerModel UpdateManager { get; private set; }

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
            // Equality-guarded setters such as this one notify only on a real change;
            // FirmwareBuild, FirmwareDate and DriveLetter notify on every assignment.
            set
            {
                if(serialNumber == value)
                {
                    return;
                }
                serialNumber = value;
                NotifyPropertyChanged();
            }
        }

        public string FirmwareVersion
        {
            get
            {
                return firmwareVersion;
            }
            set
            {
                if(firmwareVersion == value)
                {
                    return;
                }
                firmwareVersion = value;
                NotifyPropertyChanged();
            }
        }
        
        public Tuple<Int16, Int16> FirmwareVersionSplit
        {
            get
            {
                return firmwareVersionSplit;
            }
            set
            {
                // This is a reference comparison, so a new Tuple with the same numbers still
                // notifies.
                if (firmwareVersionSplit == value)
                {
                    return;
                }

                firmwareVersionSplit = value;
                NotifyPropertyChanged();
            }
        }

        public string FirmwareBuild
        {
            get
            {
                return firmwareBuild;
            }
            set
            {
                firmwareBuild = value;
                NotifyPropertyChanged();
            }
        }

        public string FirmwareDate
        {
            get
            {
                return firmwareDate;
            }
            set
            {
                firmwareDate = value;
                NotifyPropertyChanged();
            }
        }

        public string DriveLetter
        {
            get
            {
                return driveLetter;
            }
            set
            {
                driveLetter = value;
                NotifyPropertyChanged();
            }
        }

        public DeviceUpdateStates State
        {
            get
            {
                return state;
            }
            set
            {
                if(state == value)
                {
                    return;
                }
                state = value;
                NotifyPropertyChanged();
            }
        }

        public bool UpdateFirmwareList
        {
            get
            {
                return updateFirmwareList;
            }
            set
            {
                if(updateFirmwareList == value)
                {
                    return;
                }
                updateFirmwareList = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Starts as a private empty collection, but the constructor replaces it with the manager's
        /// instance, so items the manager adds appear here.
        /// </summary>
        public ObservableCollection<FirmwareInfoModel> FirmwareList
        {
            get
            {
                return firmwareList;
            }
            set
            {
                if (firmwareList == value)
                {
                    return;
                }
                firmwareList = value;
                NotifyPropertyChanged();
            }
        }

        public FirmwareInfoModel CurrentFirmware
        {
            get
            {
                return currentFirmware;
            }
            set
            {
                if(currentFirmware == value)
                {
                    return;
                }
                currentFirmware = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// firmware defaults to null; the result pairs a success flag with an UpdateErrors value.
        /// </summary>
        public abstract Task<Tuple<bool, UpdateErrors>> ApplyAvailableUpdateAsync(FirmwareInfoModel firmware = null);
        public abstract void UpdateDeviceInformationAsync();
    }
}
