/*
 * Lets XAML write a localization key in place of a value: each use creates its own
 * LocalizationData and returns a one-way binding to its Value, so the target property updates when
 * the language changes.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace BTRUpdater.Localization
{
    /// <summary>
    /// Another XAML related object. Simplifies the creation of a LocalizationData object in the context of XAML.
    /// </summary>
    public class LocalizationExtension: MarkupExtension
    {
        #region Properties

        public LocalizationExtension(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Used when the key is set by property syntax instead of the constructor.
        /// </summary>
        public LocalizationExtension()
        {
            Key = "";
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        #endregion

        #region Methods

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var data = new LocalizationData(Key);
            var binding = new Binding(nameof(data.Value))
            {
                Source = data,
                Mode = BindingMode.OneWay
            };

            return binding.ProvideValue(serviceProvider);
        }

        #endregion
    }
}
