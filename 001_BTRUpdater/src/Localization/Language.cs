using System.Globalization;

namespace BTRUpdater.Localization
{
    /// <summary>
    /// Defines a language which can be displayed in UI. Used to display available languages.
    /// </summary>
    public class Language
    {
        #region Properties

        public CultureInfo Culture { get; set; }
        /// <summary>
        /// Only assigned here. The values come from the default language list.
        /// </summary>
        public byte KeyboardCode { get; set; }
        public string DisplayName { get; set; }

        #endregion
    }
}
