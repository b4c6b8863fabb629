/*
 * Supplies translations from .resx string resources through a ResourceManager built from a base
 * name and assembly, and lists the selectable languages. GetString looks up the current UI
 * culture, so switching LocalizationManager.CurrentLanguage changes what Translate returns; a
 * missing key yields null, which lets LocalizationManager show its fallback text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace BTRUpdater.Localization
{
    /// <summary>
    /// Connects to the string resources using a ResourceManager. As a result, you can change the language rather easily through code.
    /// </summary>
    public class ResxLocalizationProvider : ILocalizationProvider
    {
        #region Fields

        private readonly ResourceManager resourceManager;

        #endregion

        #region Properties

        public ResxLocalizationProvider(string baseName, Assembly assembly) : this(baseName, assembly, null)
        {
        }

        public ResxLocalizationProvider(string baseName, Assembly assembly, IEnumerable<Language> languages)
        {
            // Without a supplied list, the three built-in languages are used.
            Languages = languages == null ? DefaultLanguages : languages;

            resourceManager = new ResourceManager(baseName, assembly);
        }

        private IEnumerable<Language> DefaultLanguages
        {
            get
            {
                // Built lazily by yield, so each enumeration creates new Language objects; the
                // third entry shares the de culture with the first and differs in KeyboardCode and
                // DisplayName.
                yield return new Language { Culture = new CultureInfo("de"), KeyboardCode = 1, DisplayName = "Deutsch" };
                yield return new Language { Culture = new CultureInfo("en"), KeyboardCode = 0, DisplayName = "English" };
                yield return new Language { Culture = new CultureInfo("de"), KeyboardCode = 3, DisplayName = "Default" };
            }
        }

        public IEnumerable<Language> Languages { get; private set; }

        #endregion

        #region Methods

        public object Translate(string key)
        {
            return resourceManager.GetString(key);
        }

        #endregion

    }
}
