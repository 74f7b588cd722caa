// Stand-in for the NetSparkleUpdater library (not served here): the enums the app uses.
namespace NetSparkleUpdater.Enums
{
    /// <summary>What is checked against the Ed25519 key: here only downloaded installers.</summary>
    public enum SecurityMode
    {
        OnlyVerifySoftwareDownloads
    }

    /// <summary>The user's answer in the update-available window.</summary>
    public enum UpdateAvailableResult
    {
        None,
        InstallUpdate,
        SkipUpdate,
        RemindMeLater
    }
}
