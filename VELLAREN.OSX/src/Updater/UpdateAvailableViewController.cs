using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.OSX.ViewControllers;

namespace VELLAREN.OSX.Updater
{
    /// <summary>
    /// Offers the newest update with the release notes of every offered update, and reports the user's
    /// answer (install, skip this version, remind me later) to the updater. MacUIFactory sets Updates
    /// (newest first) and Sparkle before the window is shown.
    /// </summary>
    [Register("UpdateAvailableViewController")]
    public class UpdateAvailableViewController : NSViewController, IUpdateAvailable, IReleaseNotesDisplayer, IUserRespondedToUpdateCheck
    {
        public List<AppCastItem> Updates;
        public SparkleUpdater Sparkle;

        public event UserRespondedToUpdate UserResponded;

        public UpdateAvailableViewController(IntPtr handle) : base(handle)
        {
        }

        [Outlet]
        NSTextField TitleLabel { get; set; }

        [Outlet]
        NSTextField VersionLabel { get; set; }

        [Outlet]
        NSTextField ReleaseNotesLabel { get; set; }

        [Outlet]
        NSButton InstallButton { get; set; }

        [Outlet]
        NSButton SkipButton { get; set; }

        [Outlet]
        NSButton RemindMeLaterButton { get; set; }

        /// <summary>
        /// Opens the controller in its own window.
        /// </summary>
        public void Show(bool isOnMainThread)
        {
            new NSWindowController(NSWindow.GetWindowWithContentViewController(this)).ShowWindow(this);
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            TitleLabel.StringValue = String.Format(Strings.UpdateAvailable_FORMAT, Strings.AppName);
            VersionLabel.StringValue = String.Format(Strings.UpdateNewVersion_FORMAT, Updates[0].ShortVersion);

            IUIFactory factory = Sparkle.UIFactory;
            SkipButton.Hidden = factory.HideSkipButton;
            RemindMeLaterButton.Hidden = factory.HideRemindMeLaterButton;
            ReleaseNotesLabel.Hidden = factory.HideReleaseNotes;
            if (!factory.HideReleaseNotes)
            {
                // Notes may have to be fetched from their links, so they are shown when they arrive.
                Task.Run(async () =>
                {
                    string notes = await new ReleaseNotesGrabber().DownloadAllReleaseNotes(Updates);
                    BeginInvokeOnMainThread(() => ShowReleaseNotes(notes));
                });
            }
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            View.Window.Title = Strings.AppName;
            InstallButton.Title = Strings.UpdateInstall;
            SkipButton.Title = Strings.UpdateSkip;
            RemindMeLaterButton.Title = Strings.UpdateRemindMeLater;
        }

        public void ShowReleaseNotes(string notes)
        {
            ReleaseNotesLabel.StringValue = notes;
        }

        /// <summary>
        /// Closes the window, then passes the answer for the newest update to the updater.
        /// </summary>
        public void UserRespondedToUpdateCheck(UpdateAvailableResult response)
        {
            Log.Debug($"User answered {response} to update {Updates[0].Version}");
            View.Window.Close();
            UserResponded?.Invoke(this, new UpdateResponseEventArgs(response, Updates[0]));
        }

        [Action("InstallButtonClicked:")]
        void InstallButtonClicked(NSObject sender)
        {
            UserRespondedToUpdateCheck(UpdateAvailableResult.InstallUpdate);
        }

        [Action("SkipButtonClicked:")]
        void SkipButtonClicked(NSObject sender)
        {
            UserRespondedToUpdateCheck(UpdateAvailableResult.SkipUpdate);
        }

        [Action("RemindMeLaterButtonClicked:")]
        void RemindMeLaterButtonClicked(NSObject sender)
        {
            UserRespondedToUpdateCheck(UpdateAvailableResult.RemindMeLater);
        }
    }
}
