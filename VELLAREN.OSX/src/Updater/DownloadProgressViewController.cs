/*
 * Implements the updater's download progress window for macOS from an Interface Builder view,
 * using labels, a progress bar and an install button as outlets. While bytes arrive, the updater
 * calls OnDownloadProgressChanged. It then calls FinishedDownloadingFile and, on failure, also
 * DisplayErrorMessage. Pressing Install closes the window and raises DownloadProcessCompleted with
 * install set to true.
 */
using System;
using AppKit;
using Foundation;
using NetSparkleUpdater;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using VELLAREN.Core;
using VELLAREN.Core.Logging;

namespace VELLAREN.OSX.Updater
{
    /// <summary>
    /// Shows the download of an update; the install button is enabled only once the downloaded file's
    /// signature is valid. MacUIFactory sets ItemToDownload and SoftwareWillRelaunchAfterUpdateInstalled
    /// before the window is shown.
    /// </summary>
    [Register("DownloadProgressViewController")]
    public class DownloadProgressViewController : NSViewController, IDownloadProgress
    {
        public AppCastItem ItemToDownload;
        public bool SoftwareWillRelaunchAfterUpdateInstalled;

        public event DownloadInstallEventHandler DownloadProcessCompleted;

        /// <summary>
        /// Used by the Objective-C runtime when the view is loaded from the storyboard or nib. The
        /// outlets are connected only afterwards, so they are first touched in ViewDidLoad.
        /// </summary>
        public DownloadProgressViewController(IntPtr handle) : base(handle)
        {
        }

        [Outlet]
        NSTextField TitleLabel { get; set; }

        [Outlet]
        NSTextField StatusLabel { get; set; }

        [Outlet]
        NSProgressIndicator DownloadProgressBar { get; set; }

        [Outlet]
        NSButton InstallButton { get; set; }

        /// <summary>
        /// Opens the controller in its own window.
        /// </summary>
        public void Show(bool isOnMainThread)
        {
            // Creates and shows the window directly, so callers must already be on the main
            // thread, as AppKit requires.
            new NSWindowController(NSWindow.GetWindowWithContentViewController(this)).ShowWindow(this);
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // ItemToDownload must be set before the view loads, or this line throws.
            TitleLabel.StringValue = String.Format(Strings.UpdateDownloading_FORMAT, ItemToDownload.ShortVersion);
            StatusLabel.StringValue = "";
            DownloadProgressBar.MaxValue = 100;
            DownloadProgressBar.DoubleValue = 0;
            // Stays disabled until FinishedDownloadingFile reports a valid file.
            InstallButton.Enabled = false;
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            // View.Window is null until the view sits in a window, which is why the window title
            // is set here and not in ViewDidLoad.
            View.Window.Title = Strings.AppName;
            InstallButton.Title = SoftwareWillRelaunchAfterUpdateInstalled ? Strings.UpdateInstallAndRelaunch : Strings.UpdateInstall;
        }

        public void OnDownloadProgressChanged(object sender, ItemDownloadProgressEventArgs args)
        {
            // The percentage is used as is, against the 0 to 100 range set in ViewDidLoad.
            DownloadProgressBar.DoubleValue = args.ProgressPercentage;
        }

        public void FinishedDownloadingFile(bool isDownloadedFileValid)
        {
            // An invalid file leaves the button disabled and the status untouched. The error text
            // arrives separately through DisplayErrorMessage.
            InstallButton.Enabled = isDownloadedFileValid;
            if (isDownloadedFileValid)
            {
                DownloadProgressBar.DoubleValue = 100;
                StatusLabel.StringValue = Strings.UpdateReadyToInstall;
            }
        }

        public void DisplayErrorMessage(string errorMessage)
        {
            // The red colour is never reset, so any status text shown afterwards stays red.
            StatusLabel.TextColor = NSColor.Red;
            StatusLabel.StringValue = errorMessage;
        }

        [Action("InstallButtonClicked:")]
        void InstallButtonClicked(NSObject sender)
        {
            Log.Debug($"Install of update {ItemToDownload.Version} requested");
            // Closes the window first, then passes true so the handler goes on to install the
            // update.
            View.Window.Close();
            DownloadProcessCompleted?.Invoke(this, new DownloadInstallEventArgs(true));
        }
    }
}
