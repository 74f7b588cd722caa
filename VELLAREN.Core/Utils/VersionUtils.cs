using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace VELLAREN.Core.Utils
{
    /// <summary>
    /// The application's version (from the bundle's Info.plist) and facts about the running OS.
    /// </summary>
    public static class VersionUtils
    {
        /// <summary>
        /// CFBundleShortVersionString from Info.plist in the application's folder (the bundle).
        /// </summary>
        public static string GetAppVersion()
        {
            var plist = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Info.plist"));
            var key = plist.Descendants("key").First(k => k.Value == "CFBundleShortVersionString");
            return ((XElement)key.NextNode!).Value;
        }

        public static string GetOsPlatform() =>
            OperatingSystem.IsMacOS() ? "OSX" : OperatingSystem.IsLinux() ? "Linux" : OperatingSystem.IsWindows() ? "Windows" : "Unknown";

        public static string GetOsDescription() => RuntimeInformation.OSDescription;

        /// <summary>"X64", "ARM64", ...</summary>
        public static string GetOSArchitecture() => RuntimeInformation.OSArchitecture.ToString().ToUpperInvariant();
    }
}
