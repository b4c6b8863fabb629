/*
 * Mirrors the UpdateManagerModel singleton for the view: its state, the derived IsIdle flag, the
 * firmware list and the current firmware. It also offers commands to refresh the list and to show
 * the current firmware's changelog. Outside design mode, the constructor subscribes to the model's
 * change events, copies its values and starts a first refresh. Each refresh logs its start and
 * outcome, and a failure also shows an error popup.
 */
using BTRUpdater.Localization;
using BTRUpdater.Models;
using BTRUpdater.Models.Log;
using BTRUpdater.MVVM;
using System.Collections.ObjectModel;
using System.Windows.Input;
using GarriRio.Models;

namespace BTRUpdater.ViewModels
{
    public class UpdateManagerViewModel : ViewModelBase
    {
        RelayCommand updateFirmwareListCommand;
        RelayCommand displayChangelogCommand;

        UpdateManagerStates state;
        /// <summary>
        /// Starts true so the view treats the manager as idle before the first State value arrives.
        /// After that, the State setter keeps it equal to State == Idle.
        /// </summary>
        bool isIdle = true;
        ObservableCollection<FirmwareInfoModel> firmwareList = new ObservableCollection<FirmwareInfoModel>();
        FirmwareInfoModel currentFirmware;

        public UpdateManagerViewModel()
        {
            // Skipped in the designer, so the singleton is not touched and no refresh runs at
            // design time.
            if (!IsInDesignMode)
            {
                UpdateManagerModel.Instance.PropertyChanged += Instance_PropertyChanged;

                State = UpdateManagerModel.Instance.State;
                FirmwareList = UpdateManagerModel.Instance.FirmwareList;
                CurrentFirmware = UpdateManagerModel.Instance.CurrentFirmware;

                // UpdateFirmwareList is async void, so the constructor returns before the list has
                // been fetched.
                UpdateFirmwareList();
            }
        }

        /// <summary>
        /// Only State and CurrentFirmware are followed. The FirmwareList reference is taken once in
        /// the constructor, so a list replaced on the model would not be seen here.
        /// </summary>
        private void Instance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "State")
            {
                State = (sender as UpdateManagerModel).State;
            }
            else if (e.PropertyName == "CurrentFirmware")
            {
                CurrentFirmware = (sender as UpdateManagerModel).CurrentFirmware;
            }
        }

        #region Commands
        public ICommand UpdateFirmwareListCommand
        {
            get
            {
                return updateFirmwareListCommand ?? (
                    updateFirmwareListCommand = new RelayCommand(o =>
                    {
                        UpdateFirmwareList();
                    }));
            }
        }

        public ICommand DisplayChangelogCommand
        {
            get
            {
                return displayChangelogCommand ?? (
                    displayChangelogCommand = new RelayCommand(o =>
                    {
                        // Shows the changelog of the manager's current firmware. When none is
                        // known, the command does nothing.
                        if (CurrentFirmware != null)
                        {
                            PopupHelper.ShowCustomPopup("ChangeLogWindowTitle",
                                new ChangelogViewModel(CurrentFirmware));
                        }
                    }));
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns at once unless the model is Idle, so a second request during a refresh starts
        /// nothing. On failure it shows one popup and logs a generic error, followed by a
        /// reason-specific message. An error value not listed gets only the generic message.
        /// </summary>
        public async void UpdateFirmwareList()
        {
            // Neither Download firmware updates nor parse xml file while busy
            if (UpdateManagerModel.Instance.State != UpdateManagerStates.Idle) return;

            LogModel.Instance.AddMessage("LogMsgGetFirmwareListStart");
            var result = await UpdateManagerModel.Instance.UpdateFirmwareList();
            if (!result.Item1)
            {
                PopupHelper.ShowCustomPopup("PopupTitleError", new MessageViewModel("PopupMsgGetFirmwareListError"));
                LogModel.Instance.AddMessage("LogMsgGetFirmwareListError");
                switch (result.Item2)
                {
                    case UpdateFirmwareListErrors.DownloadError:
                        LogModel.Instance.AddMessage("LogMsgGetFirmwareListErrorDownload");
                        break;
                    case UpdateFirmwareListErrors.IsIdle:
                        LogModel.Instance.AddMessage("LogMsgGetFirmwareListErrorIsIdle");
                        break;
                    case UpdateFirmwareListErrors.NotSpecified:
                        LogModel.Instance.AddMessage("LogMsgGetFirmwareListErrorNotSpecified");
                        break;
                    case UpdateFirmwareListErrors.ParseError:
                        LogModel.Instance.AddMessage("LogMsgGetFirmwareListErrorParse");
                        break;
                }
            }
            else
            {
                LogModel.Instance.AddMessage("LogMsgGetFirmwareListOk");
            }
        }
        #endregion

        #region Properties
        public UpdateManagerStates State
        {
            get { return state; }
            set
            {
                if (state != value)
                {
                    state = value;
                    // Recomputed on every state change and raised before State's own notification,
                    // so bindings on both see matching values.
                    IsIdle = value == UpdateManagerStates.Idle;
                    NotifyPropertyChanged("State");
                }
            }
        }

        public bool IsIdle
        {
            get { return isIdle; }
            set
            {
                if (isIdle != value)
                {
                    isIdle = value;
                    NotifyPropertyChanged("IsIdle");
                }
            }
        }

        public ObservableCollection<FirmwareInfoModel> FirmwareList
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

        public FirmwareInfoModel CurrentFirmware
        {
            get { return currentFirmware; }
            set
            {
                if (currentFirmware != value)
                {
                    currentFirmware = value;
                    NotifyPropertyChanged("CurrentFirmware");
                }
            }
        }
        #endregion
    }
}
