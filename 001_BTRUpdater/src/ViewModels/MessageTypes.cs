namespace BTRUpdater.ViewModels
{
    /// <summary>
    /// Simply defines what type of message is displayed/ what color will be used.
    /// Intended to display important messages attached to a RadListItem for a device.
    /// </summary>
    public enum MessageTypes
    {
        // NOTE: Don't change the indices, except you want to change their indices in all XAML files using these enumerations
        Default,
        /// <summary>
        /// Declaration order fixes the indices 0, 1 and 2 that the XAML files rely on.
        /// </summary>
        Warning,
        Error
    }
}
