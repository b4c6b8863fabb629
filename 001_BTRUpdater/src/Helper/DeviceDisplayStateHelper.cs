/*
 * Exposes an attached State property that drives WPF visual states: setting it on an element makes
 * that element switch to the visual state whose name equals the enum value's name.
 */
using BTRUpdater.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace BTRUpdater.Helper
{
    public class DeviceDisplayStateHelper : DependencyObject
    {
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(DeviceDisplayStates), typeof(DeviceDisplayStateHelper), new UIPropertyMetadata(DeviceDisplayStates.DeviceInfoUnknown, StateChanged));

        public static DeviceDisplayStates GetState(DependencyObject obj)
        {
            return (DeviceDisplayStates)obj.GetValue(StateProperty);
        }
        public static void SetState(DependencyObject obj, DeviceDisplayStates value)
        {
            obj.SetValue(StateProperty, value);
        }

        /// <summary>
        /// Runs only when the value changes, so the default DeviceInfoUnknown is never applied by
        /// itself; the target must be a FrameworkElement or the cast throws, and the switch uses no
        /// transitions.
        /// </summary>
        internal static void StateChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            if (args.NewValue != null)
            {
                VisualStateManager.GoToState((FrameworkElement)target, args.NewValue.ToString(), false);
            }
        }
    }
}
