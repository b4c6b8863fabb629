using System.Windows;

namespace BTRUpdater.Views
{
    /// <summary>
    /// The main window: devices, firmware list and log.
    /// </summary>
    public partial class ShellView : Window
    {
        public ShellView()
        {
            InitializeComponent();
        }
    }
}
