using System.Windows;

namespace BTRUpdater.Views
{
    /// <summary>
    /// Popup window that shows a PopupWindowViewModel: its title and its content.
    /// </summary>
    public partial class PopupView : Window
    {
        public PopupView()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
