namespace VELLAREN.OSX.Utils
{
    /// <summary>
    /// The main storyboard's name and the storyboardIdentifier of each scene the code instantiates. Each id is
    /// set on the scene's view controller, which is what InstantiateControllerWithIdentifier returns and
    /// the callers cast to.
    /// </summary>
    public static class StoryboardIds
    {
        public const string MainStoryBoardId = "Main";
        public const string LoginWindowControllerId = "LoginWindowController";
        public const string BannerMessageWindowControllerId = "BannerMessageWindowController";
        public const string UpdateAvailableWindowControllerId = "UpdateAvailableWindowController";
        public const string DownloadProgressWindowControllerId = "DownloadProgressWindowController";
    }
}
