/*
 * Turns a multi-binding's values into a bool that is true when a DeviceUpdateStates value matches
 * any of the states listed after it. The reference state is values[0], or values[1] when values[0]
 * is something else, so a binding can put one extra non-state value first.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BTRUpdater.ViewModels;
using GarriRio.Models;

namespace BTRUpdater.Converter
{
    /// <summary>
    /// Converts DeviceUpdateStates from GarriRio into a bool.
    /// True means that the UI disables/enables a button if the device is in a certain state. False means the used button is disabled/enabled.
    /// </summary>
    public class DeviceStateToBoolConverter : IMultiValueConverter
    {
        #region Methods

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // An empty array or a null first value yields false, even if values[1] holds a state.
            if (values.Length == 0 || values[0] == null)
            {
                return false;
            }

            if (values[0] is DeviceUpdateStates)
            {
                for (int i = 1; i < values.Length; i++)
                {
                    if (values[i] is DeviceUpdateStates && (DeviceUpdateStates)values[0] == (DeviceUpdateStates)values[i])
                    {
                        return true;
                    }
                }
                // No match yields false, except when the state stands alone: [Updating] alone
                // gives true, while [Updating, Downloading] gives false.
                return values.Length == 1;
            }
            else if (values.Length >= 2 && values[1] != null && values[1] is DeviceUpdateStates)
            {
                for (int i = 2; i < values.Length; i++)
                {
                    if (values[i] is DeviceUpdateStates && (DeviceUpdateStates)values[1] == (DeviceUpdateStates)values[i])
                    {
                        return true;
                    }
                }
                return values.Length == 2;
            }

            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
