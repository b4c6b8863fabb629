/*
 * Sets up the application in a fixed order and reads every setting from the appSettings section of
 * App.config. The download folder lies under the application folder. If that folder cannot be
 * created, a warning popup appears and startup still goes on.
 */
using BTRUpdater.Localization;
using BTRUpdater.MVVM;
using BTRUpdater.ViewModels;
using BTRUpdater.Views;
using BTRUpdaterResources;
using GarriRio.Models;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Windows;

namespace BTRUpdater
{
    /// <summary>
    /// Start: texts, application folder, update manager from the settings in App.config, then the
    /// main window, whose view model starts the first scan on the UI thread.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Set first, because the warning popup below is already given resource names rather
            // than text.
            LocalizationManager.Instance.LocalizationProvider = new ResxLocalizationProvider("BTRUpdater.Resources.Localization.StringResources", typeof(App).Assembly);

            NameValueCollection settings = ConfigurationManager.AppSettings;
            string downloadFolderPath = Path.Combine(Defines.APPLICATION_FOLDER_PATH, settings["DownloadFolder"]);
            try
            {
                // CreateDirectory also creates the application folder above it if that folder is
                // missing, and does nothing if the folder already exists.
                Directory.CreateDirectory(downloadFolderPath);
            }
            catch (Exception)
            {
                PopupHelper.ShowCustomPopup("PopupTitleWarning", new MessageViewModel("PopupMsgFailedToCreateAppDataFolder"));
            }

            // int.Parse and bool.Parse throw if ProcessTimeoutMs or ReportEnabled is missing or
            // malformed, and nothing here catches that.
            UpdateManagerModel.InitializeInstance(
                settings["CustomerHash"],
                downloadFolderPath,
                settings["IndexUrl"],
                int.Parse(settings["ProcessTimeoutMs"]),
                settings["ReportUrl"],
                bool.Parse(settings["ReportEnabled"]));

            MainWindow = new ShellView();
            // Assigned only now, so the warning popup above can open before any default owner
            // exists.
            PopupHelper.DefaultOwner = MainWindow;
            MainWindow.Show();
        }
    }
}
