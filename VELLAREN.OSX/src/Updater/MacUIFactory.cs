using System;
using System.Collections.Generic;
using VELLAREN.Core.Logging;
using VELLAREN.OSX.Utils;
using AppKit;
using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;

namespace VELLAREN.OSX.Updater
{
    /// <summary>
    /// Exchanges feedback between UI and main class for macOS.
    /// </summary>
    public class MacUIFactory : IUIFactory
    {
        // Stores the icon image that the application will have
        private ImageIO.CGImageSource? applicationIcon;

        /// <summary>
        /// Determines whether or not to show release notes (inside DownloadDialog and UpdateAvailableWindow)
        /// </summary>
        public bool HideReleaseNotes { get; set; }

        /// <summary>
        /// Determines whether or not to show the skip button (default is true)
        /// </summary>
        public bool HideSkipButton { get; set; }

        /// <summary>
        /// Determines whether or not to show the remind me later button (default is false)
        /// </summary>
        public bool HideRemindMeLaterButton { get; set; }

        /// <summary>
        /// Gets or sets the release notes html template. Must contains {0} and {1} for the css and the release notes to show up respectively (ex: ReleaseNotesHTMLTemplate = "&lt;base target="_blank"/&gt;&lt;style&gt;{0}&lt;/style&gt;{1}")
        /// </summary>
        public string ReleaseNotesHTMLTemplate { get; set; }

        /// <summary>
        /// Gets or sets the additional release notes header html.  Must contain {0} and {1} for the color of the text and the color of the accent respectively (ex: AdditionalReleaseNotesHeaderHTML = "&lt;p&gt;&lt;span style="color:{0}"&gt;&lt;b&gt;Release Notes: &lt;/b&gt;&lt;/span&gt;&lt;span style="color:{1}"&gt;&lt;b&gt;{1}&lt;/b&gt;&lt;/span&gt;&lt;/p&gt;")
        /// </summary>
        public string AdditionalReleaseNotesHeaderHTML { get; set; }

        /// <summary>
        /// The parameterless constructor sets the defaults. Release notes and the remind-me-later
        /// button are shown, the skip button is hidden, and both HTML templates start empty.
        /// </summary>
        public MacUIFactory()
        {
            HideReleaseNotes = false;
            HideRemindMeLaterButton = false;
            HideSkipButton = true;
            ReleaseNotesHTMLTemplate = "";
            AdditionalReleaseNotesHeaderHTML = "";
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the same defaults apply before the icon is
        /// stored.
        /// </summary>
        public MacUIFactory(ImageIO.CGImageSource icon) : this()
        {
            applicationIcon = icon;
        }

        /// <summary>
        /// Builds the download progress window from the main storyboard. The `as` cast yields null
        /// if that identifier maps to another controller type, and the assignments below would then
        /// throw.
        /// </summary>
        public IDownloadProgress CreateProgressWindow(SparkleUpdater sparkle, AppCastItem item)
        {
            DownloadProgressViewController downloadDialog = NSStoryboard.FromName(StoryboardIds.MainStoryBoardId, null)
                .InstantiateControllerWithIdentifier(StoryboardIds.DownloadProgressWindowControllerId) as DownloadProgressViewController;

            Log.Debug("Create update progress window");

            downloadDialog.ItemToDownload = item;
            // Passes on the updater's relaunch setting, so the dialog reflects whether the app
            // restarts after the install.
            downloadDialog.SoftwareWillRelaunchAfterUpdateInstalled = sparkle.RelaunchAfterUpdate;
            return downloadDialog;
        }

        /// <summary>
        /// Builds the update-available window from the main storyboard and hands it the whole
        /// update list and the updater. isUpdateAlreadyDownloaded is not read here.
        /// </summary>
        public IUpdateAvailable CreateUpdateAvailableWindow(SparkleUpdater sparkle, List<AppCastItem> updates, bool isUpdateAlreadyDownloaded = false)
        {
            UpdateAvailableViewController updateAvailableDialog = NSStoryboard.FromName(StoryboardIds.MainStoryBoardId, null)
                .InstantiateControllerWithIdentifier(StoryboardIds.UpdateAvailableWindowControllerId) as UpdateAvailableViewController;

            Log.Debug("Create update available window");

            updateAvailableDialog.Updates = updates;
            updateAvailableDialog.Sparkle = sparkle;

            return updateAvailableDialog;
        }

        public ICheckingForUpdates ShowCheckingForUpdates(SparkleUpdater sparkle)
        {
            throw new Exception("Show checking for updates not implemented.");
        }

        /// <summary>
        /// The URL, message and file name passed to these handlers are not put into the alert. The
        /// user sees only a fixed localized string.
        /// </summary>
        public void ShowCannotDownloadAppcast(SparkleUpdater sparkle, string appcastUrl)
        {
            ShowAlertMessage(Core.Strings.UpdateDownloadAppcastFailed);
        }

        public void ShowDownloadErrorMessage(SparkleUpdater sparkle, string message, string appcastUrl)
        {
            ShowAlertMessage(Core.Strings.UpdateDownloadError);
        }

        public void ShowUnknownInstallerFormatMessage(SparkleUpdater sparkle, string downloadFileName)
        {
            ShowAlertMessage(Core.Strings.UpdaterUnknownInstallerFormat);
        }

        public void ShowVersionIsSkippedByUserRequest(SparkleUpdater sparkle)
        {
            ShowAlertMessage(Core.Strings.UpdateVersionSkipped);
        }

        public void ShowVersionIsUpToDate(SparkleUpdater sparkle)
        {
            ShowAlertMessage(Core.Strings.UpdateVersionValid);
        }

        /// <summary>
        /// Returning false tells the updater that toast notifications are not available on this
        /// platform.
        /// </summary>
        public bool CanShowToastMessages(SparkleUpdater sparkle)
        {
            return false;
        }

        public void ShowToast(SparkleUpdater sparkle, List<AppCastItem> updates, Action<List<AppCastItem>> clickHandler)
        {
            // Toast messages are not used on macOS in this implementation
        }

        public void Init(SparkleUpdater sparkle)
        {

        }

        /// <summary>
        /// Shutdown ends the whole app process through AppKit, not only the updater's windows.
        /// </summary>
        public void Shutdown(SparkleUpdater sparkle)
        {
            NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
        }

        /// <summary>
        /// Show alert message dialog.
        /// </summary>
        /// <param name="message">Message to show.</param>
        private void ShowAlertMessage(string message)
        {
            Log.Debug("Show message to user: " + message);

            // RunModal blocks the caller until the user presses the single OK button.
            NSAlert alert = new NSAlert();
            alert.MessageText = message;
            alert.AddButton(Core.Strings.OK);
            alert.RunModal();
        }
    }
}
