/*
 * Single shared entry point for translations and the current UI language. Translate asks the
 * assigned ILocalizationProvider and falls back to a marked key text; setting CurrentLanguage
 * changes the calling thread's UI culture and raises LanguageChanged, which
 * LanguageChangedEventManager forwards to LocalizationData instances. LocalizationProvider must be
 * assigned before translations or languages come from resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BTRUpdater.Localization
{
    /// <summary>
    /// This class controls the LocalizationProvider. Having this as a seperate class serves to simplify
    /// event registration and other functions.
    /// 
    /// To work with this object, a LocalizationProvider has to exist. The LocalizationManager is somewhat
    /// like an API to the LocalizationProvider.
    /// </summary>
    public class LocalizationManager
    {
        #region Fields

        private static LocalizationManager localizationManager;

        #endregion

        #region Events

        public event EventHandler LanguageChanged;

        #endregion

        #region Properties

        public CultureInfo CurrentLanguage
        {
            // Reads and writes only the calling thread's culture, so other threads keep theirs.
            get { return Thread.CurrentThread.CurrentUICulture; }
            set
            {
                // Setting an equal culture raises no event.
                if (value != Thread.CurrentThread.CurrentUICulture)
                {
                    Thread.CurrentThread.CurrentUICulture = value;
                    OnLanguageChanged();
                }
            }
        }

        public static LocalizationManager Instance
        {
            get
            {
                if (localizationManager == null)
                {
                    localizationManager = new LocalizationManager();
                }
                return localizationManager;
            }
        }

        public IEnumerable<Language> Languages
        {
            get
            {
                // Empty rather than null while no provider is set.
                return LocalizationProvider == null ? Enumerable.Empty<Language>() : LocalizationProvider.Languages;
            }
        }

        public ILocalizationProvider LocalizationProvider { get; set; }

        #endregion

        #region Methods

        private void OnLanguageChanged()
        {
            if (LanguageChanged != null)
            {
                LanguageChanged(this, EventArgs.Empty);
            }
        }

        public object Translate(string key)
        {
            if (LocalizationProvider != null)
            {
                object value = LocalizationProvider.Translate(key);
                if (value != null)
                {
                    return value;
                }
            }

            // A missing translation shows at most the last 25 characters of the key between
            // exclamation marks: a 30-character key keeps characters 5 onward, and "Ok" becomes
            // "!Ok!".
            return string.Format("!{0}!", key.Substring(Math.Max(key.Length - 25, 0)));
        }

        #endregion
    }
}
