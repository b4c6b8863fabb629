/*
 * Holds one resource key and exposes its translation as Value, re-read from the singleton
 * LocalizationManager on every get. The constructor registers with LanguageChangedEventManager;
 * when the language changes, ReceiveWeakEvent raises PropertyChanged for Value so bound UI fetches
 * the new text.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace BTRUpdater.Localization
{
    /// <summary>
    /// Used with XAML. Somewhat similar to a ResourceDictionaryLoader, but lighter and easier to manage.
    /// If used within the XAML, this object can be easily linked to any kind of UI object.
    /// </summary>
    public class LocalizationData : IWeakEventListener, INotifyPropertyChanged, IDisposable
    {
        #region Fields

        private string key;

        #endregion

        #region Constructors

        public LocalizationData(string key)
        {
            this.key = key;
            // The registration is weak, so an instance that is never disposed can still be
            // collected.
            LanguageChangedEventManager.AddListener(LocalizationManager.Instance, this);
        }

        #endregion

        #region Destructors

        ~LocalizationData()
        {
            Dispose(false);
        }

        #endregion

        #region Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose removes the listener; the finalizer path does nothing here.
            if (disposing)
            {
                LanguageChangedEventManager.RemoveListener(LocalizationManager.Instance, this);
            }
        }

        #endregion

        #region IWeakEventListener

        public object Value
        {
            get { return LocalizationManager.Instance.Translate(key); }
        }

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            // Events from any other manager type are reported as not handled.
            if (managerType == typeof(LanguageChangedEventManager))
            {
                OnLanguageChanged(sender, e);
                return true;
            }

            return false;
        }

        #endregion

        #region EventCallbacks

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // The name must match the Value property, or bindings will not refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
