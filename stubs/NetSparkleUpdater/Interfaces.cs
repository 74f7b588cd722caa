// Stand-in for the NetSparkleUpdater library (not served here): the interfaces the app implements.
using NetSparkleUpdater.Events;

namespace NetSparkleUpdater.Interfaces
{
    /// <summary>Gives the installed app's version.</summary>
    public interface IAssemblyAccessor
    {
        string AssemblyVersion { get; }
    }

    /// <summary>The windows and messages the updater shows.</summary>
    public interface IUIFactory
    {
        bool HideReleaseNotes { get; set; }
        bool HideSkipButton { get; set; }
        bool HideRemindMeLaterButton { get; set; }

        IUpdateAvailable CreateUpdateAvailableWindow(SparkleUpdater sparkle, List<AppCastItem> updates, bool isUpdateAlreadyDownloaded = false);
        IDownloadProgress CreateProgressWindow(SparkleUpdater sparkle, AppCastItem item);
        void ShowUnknownInstallerFormatMessage(SparkleUpdater sparkle, string downloadFileName);
        void ShowDownloadErrorMessage(SparkleUpdater sparkle, string message, string appcastUrl);
        void Shutdown(SparkleUpdater sparkle);
    }

    /// <summary>The update-available window: shows the updates and reports the user's answer.</summary>
    public interface IUpdateAvailable
    {
        event UserRespondedToUpdate UserResponded;
        void Show(bool isOnMainThread);
    }

    /// <summary>The download window: progress, the result of the signature check, and the install request.</summary>
    public interface IDownloadProgress
    {
        event DownloadInstallEventHandler DownloadProcessCompleted;
        void Show(bool isOnMainThread);
        void OnDownloadProgressChanged(object sender, ItemDownloadProgressEventArgs args);
        void FinishedDownloadingFile(bool isDownloadedFileValid);
        void DisplayErrorMessage(string errorMessage);
    }

    /// <summary>The "checking for updates" window (the app never shows one, so it has no members here).</summary>
    public interface ICheckingForUpdates
    {
    }
}
