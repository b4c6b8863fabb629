/*
 * Applies the same matching rule as DeviceStateToBoolConverter to a multi-binding, but returns
 * Visible for a match and Collapsed otherwise, so an element appears only while the device is in
 * one of the listed states.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using BTRUpdater.ViewModels;
using GarriRio.Models;

namespace BTRUpdater.Converter
{
    /// <summary>
    /// Converts DeviceUpdateStates in a Visibility. 
    /// Gives the same result as DeviceStateToBoolConverter. Merely the visual expression is modified.
    /// </summary>
    public class DeviceStateToVisibilityConverter : IMultiValueConverter
    {
        #region Methods

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed for empty input or a null first value, without looking at values[1].
            if (values.Length == 0 || values[0] == null)
            {
                return Visibility.Collapsed;
            }

            if (values[0] is DeviceUpdateStates)
            {
                for (int i = 1; i < values.Length; i++)
                {
                    if (values[i] is DeviceUpdateStates && (DeviceUpdateStates)values[0] == (DeviceUpdateStates)values[i])
                    {
                        return Visibility.Visible;
                    }
                }
                return values.Length == 1 ? Visibility.Visible : Visibility.Collapsed;
            }

            // Reached when values[0] is not a state, so values[1] becomes the reference: for
            // [viewModel, A, B, A], where A and B are states, the loop matches at index 3 and
            // returns Visible.
            if (values.Length >= 2 && values[1] != null && values[1] is DeviceUpdateStates)
            {
                for (int i = 2; i < values.Length; i++)
                {
                    if (values[i] is DeviceUpdateStates && (DeviceUpdateStates)values[1] == (DeviceUpdateStates)values[i])
                    {
                        return Visibility.Visible;
                    }
                }
                // With only the reference state present, the element stays visible.
                return values.Length == 2 ? Visibility.Visible : Visibility.Collapsed;
            }

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One-way only; binding back throws.
            throw new NotImplementedException();
        }

        #endregion
    }
}
