namespace VELLAREN.Core
{
    /// <summary>
    /// Where the application keeps its data on this machine.
    /// </summary>
    public static class FileSystemUtil
    {
        /// <summary>
        /// ~/.config/BELLATIA VPN Client (the folder the uninstaller removes), created when missing.
        /// </summary>
        public static string GetAppDataDirectory()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", Strings.AppName);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
