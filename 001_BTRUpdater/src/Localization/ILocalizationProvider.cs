using System.Collections.Generic;

namespace BTRUpdater.Localization
{
    /// <summary>
    /// Presents/ houses a handy little interface for the LocalizationManager.
    /// </summary>
    public interface ILocalizationProvider
    {
        /// <summary>
        /// Returning null lets LocalizationManager show its fallback marker.
        /// </summary>
        object Translate(string key);
        IEnumerable<Language> Languages { get; }
    }
}
