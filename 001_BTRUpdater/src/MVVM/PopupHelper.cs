/*
 * Opens a view model inside a popup window, using either the default PopupView or a window type
 * configured at runtime. The window gets a PopupWindowViewModel that pairs a localized title with
 * the content, and is then shown modally or modelessly. Modal display is announced through the
 * Mediator before opening and after closing, so other parts can react.
 */
using BTRUpdater.Localization;
using BTRUpdater.ViewModels;
using BTRUpdater.Views;
using System;
using System.Windows;

namespace BTRUpdater.MVVM
{
    public static class PopupHelper
    {
        public static readonly string MEDIATOR_POPUP_DISPLAYED = "MVVM_POPUP_HELPER_DISPLAYED";
        public static readonly string MEDIATOR_POPUP_CLOSED = "MVVM_POPUP_HELPER_CLOSED";

        private static Type customPopupWindowType = null;

        public static Type CustomPopupWindowType
        {
            get
            {
                return customPopupWindowType;
            }
            set
            {
                // Types not derived from Window are silently ignored and the previous value is
                // kept; null restores the default PopupView.
                if (value == null || value.IsSubclassOf(typeof(Window)))
                {
                    customPopupWindowType = value;
                }
            }
        }

        public static Window DefaultOwner
        {
            get;
            set;
        }

        public static void ShowCustomPopup(string titleKey, ViewModelBase content, Window owner = null, bool showDialog = true)
        {
            Window window;
            if (CustomPopupWindowType != null)
            {
                // The configured type needs a public parameterless constructor.
                window = Activator.CreateInstance(CustomPopupWindowType) as Window;
            }
            else
            {
                window = new PopupView();
            }

            PopupWindowViewModel popupViewModel = new PopupWindowViewModel(new LocalizationData(titleKey), content);
            window.DataContext = popupViewModel;

            // An explicit owner wins over DefaultOwner; with neither, the window has no owner.
            if(owner != null)
            {
                window.Owner = owner;
            }
            else if(DefaultOwner != null)
            {
                window.Owner = DefaultOwner;
            }

            if (showDialog)
            {
                // ShowDialog blocks until the window closes, so CLOSED follows the actual close;
                // the modeless path sends neither message.
                Mediator.NotifyColleagues(MEDIATOR_POPUP_DISPLAYED, null);
                window.ShowDialog();
                Mediator.NotifyColleagues(MEDIATOR_POPUP_CLOSED, null);
            }
            else
            {
                window.Show();
            }
        }
    }
}
