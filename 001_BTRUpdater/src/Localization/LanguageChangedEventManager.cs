/*
 * Relays LocalizationManager.LanguageChanged to listeners through the WPF weak event pattern, so a
 * listener such as LocalizationData is not kept alive by its subscription. AddListener and
 * RemoveListener go to a single manager instance; WPF calls StartListening when a source gets its
 * first listener and StopListening when the last one leaves, and OnLanguageChanged hands each
 * event to the listeners' ReceiveWeakEvent.
 */
using System;
using System.Windows;

namespace BTRUpdater.Localization
{
    /// <summary>
    /// Serves, as its name suggests, as an event manager, but simply as a static object that reacts to any change of language.
    /// </summary>
    public class LanguageChangedEventManager : WeakEventManager
    {
        #region Properties

        private static LanguageChangedEventManager CurrentManager
        {
            get
            {
                Type type = typeof(LanguageChangedEventManager);
                // The instance is created on first use and registered per type, so later calls
                // reuse it.
                LanguageChangedEventManager manager = (LanguageChangedEventManager)WeakEventManager.GetCurrentManager(type);
                if (manager == null)
                {
                    manager = new LanguageChangedEventManager();
                    WeakEventManager.SetCurrentManager(type, manager);
                }
                return manager;
            }
        }

        #endregion

        #region Constructors

        public static void AddListener(LocalizationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedAddListener(source, listener);
        }

        #endregion

        #region Methods

        public static void RemoveListener(LocalizationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedRemoveListener(source, listener);
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            DeliverEvent(sender, e);
        }

        /// <summary>
        /// The source must be a LocalizationManager; the cast throws for anything else.
        /// </summary>
        protected override void StartListening(object source)
        {
            ((LocalizationManager)source).LanguageChanged += OnLanguageChanged;
        }

        protected override void StopListening(object source)
        {
            ((LocalizationManager)source).LanguageChanged -= OnLanguageChanged;
        }

        #endregion
    }
}
