// Stand-in for the NetSparkleUpdater library (not served here): one item of a Sparkle appcast.
namespace NetSparkleUpdater
{
    public class AppCastItem
    {
        public string Title { get; set; }
        /// <summary>sparkle:version, compared with the installed version.</summary>
        public string Version { get; set; }
        /// <summary>sparkle:shortVersionString, the version shown to the user.</summary>
        public string ShortVersion { get; set; }
        public string Description { get; set; }
        public string ReleaseNotesLink { get; set; }
        public string DownloadLink { get; set; }
        /// <summary>sparkle:edSignature: the base64 Ed25519 signature of the downloaded file.</summary>
        public string DownloadSignature { get; set; }
        public long UpdateSize { get; set; }
    }
}
