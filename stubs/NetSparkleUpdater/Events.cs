// Stand-in for the NetSparkleUpdater library (not served here): the events between the updater and its windows.
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.Events
{
    public delegate void UserRespondedToUpdate(object sender, UpdateResponseEventArgs e);

    public delegate void DownloadInstallEventHandler(object sender, DownloadInstallEventArgs e);

    /// <summary>The answer given in the update-available window and the item it was given for.</summary>
    public class UpdateResponseEventArgs : EventArgs
    {
        public UpdateResponseEventArgs(UpdateAvailableResult result, AppCastItem updateItem)
        {
            Result = result;
            UpdateItem = updateItem;
        }

        public UpdateAvailableResult Result { get; }
        public AppCastItem UpdateItem { get; }
    }

    /// <summary>Raised by the progress window: ShouldInstall is true when the user asked to install.</summary>
    public class DownloadInstallEventArgs : EventArgs
    {
        public DownloadInstallEventArgs(bool shouldInstall)
        {
            ShouldInstall = shouldInstall;
        }

        public bool ShouldInstall { get; }
    }

    public class ItemDownloadProgressEventArgs : EventArgs
    {
        public ItemDownloadProgressEventArgs(int progressPercentage, object userState, long bytesReceived, long totalBytesToReceive)
        {
            ProgressPercentage = progressPercentage;
            UserState = userState;
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public int ProgressPercentage { get; }
        public object UserState { get; }
        public long BytesReceived { get; }
        public long TotalBytesToReceive { get; }
    }
}
