/*
 * Pairs a localized title with a content view model for a popup window. The constructor sets both
 * through the setters, which notify on every assignment without comparing values.
 */
using BTRUpdater.Localization;
using BTRUpdater.MVVM;
using BTRUpdater.ViewModels;

namespace BTRUpdater.ViewModels
{
    public class PopupWindowViewModel : ViewModelBase
    {
        private LocalizationData title;
        private ViewModelBase content;

        public PopupWindowViewModel(LocalizationData title, ViewModelBase content)
        {
            Title = title;
            Content = content;
        }

        public LocalizationData Title
        {
            get { return title; }
            set
            {
                title = value;
                NotifyPropertyChanged("Title");
            }
        }

        /// <summary>
        /// Typed as ViewModelBase, so any view model can be hosted as the popup's content.
        /// </summary>
        public ViewModelBase Content
        {
            get { return content; }
            set
            {
                content = value;
                NotifyPropertyChanged("Content");
            }
        }
    }
}
