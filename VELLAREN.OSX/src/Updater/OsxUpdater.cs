/*
 * Starts NetSparkle update checking for the macOS app. StartUpdateChecks first calls
 * ResolveAppcastUrl, which asks a rollout service for a feed URL chosen by the profiles' parent
 * region and the CPU architecture, and falls back to a fixed legacy feed on any failure. It then
 * builds a SparkleUpdater that uses a MacUIFactory for its dialogs, an Ed25519 checker for
 * download signatures and a JSON configuration file in the app data folder, and starts the check
 * loop. Errors while starting are logged, not thrown.
 */
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using NetSparkleUpdater;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater.Interfaces;
using VELLAREN.Core.Utils;
using System;
using System.IO;

namespace VELLAREN.OSX.Updater
{
    public class OsxUpdater : IUpdater
    {
        private MacUIFactory macUIFactory;
        private SparkleUpdater _sparkle;
        private string savePath;

        /// <summary>
        /// Picks the architecture folder of the legacy feed: ARM64 gets the OSX_ARM64 path, and
        /// every other architecture gets OSX.
        /// </summary>
        private static string GetLegacyAppCastUrl()
        {
            string VELLAREN_OSX_LEGACY_URL = "https://updates.example";

            if (VersionUtils.GetOSArchitecture() == "ARM64")
            {
                return VELLAREN_OSX_LEGACY_URL + "/OSX_ARM64/latest/appcast.xml";
            }
            return VELLAREN_OSX_LEGACY_URL + "/OSX/latest/appcast.xml";
        }

        private static string GetPlatformPath()
        {
            // Uses the same architecture mapping as the legacy URL and is passed to the rollout
            // service as the platform path.
            return VersionUtils.GetOSArchitecture() == "ARM64" ? "OSX_ARM64" : "OSX";
        }

        /// <summary>
        /// Public key the Ed25519 checker uses to verify the signatures of downloaded updates.
        /// </summary>
        string macUpdaterPublicKey = "VZRLp4mF4kWamawEHYvBWLIqQyuP5EnZ+KFDT5zrEDQ=";
        private readonly IConnectionProfileManager _profileManager;

        public OsxUpdater(string appDataFolder, IConnectionProfileManager profileManager)
        {
            // JSONConfiguration in StartUpdateChecks keeps the updater's state, such as skipped
            // versions, in this file.
            savePath = Path.Combine(appDataFolder, "data.json");
            _profileManager = profileManager;
        }

        public void StartUpdateChecks()
        {
            try
            {
                string appCastUrl = ResolveAppcastUrl();

                macUIFactory = new MacUIFactory();
                // OnlyVerifySoftwareDownloads makes the checker verify signatures on downloaded
                // installers only, not on the appcast itself.
                _sparkle = new SparkleUpdater(
                    appCastUrl,
                    new Ed25519Checker(
                        NetSparkleUpdater.Enums.SecurityMode.OnlyVerifySoftwareDownloads,
                        macUpdaterPublicKey,
                        "NetSparkle_Ed25519.pub",
                        false
                    )
                )
                {
                    UIFactory = macUIFactory,
                    RelaunchAfterUpdate = true,
                    CustomInstallerArguments = ""
                };

                _sparkle.Configuration = new JSONConfiguration(new OsxAssemblyAccessor(), savePath);

                // Keeps NetSparkle's calls into MacUIFactory on the main thread, where AppKit
                // windows and alerts must be created.
                _sparkle.ShowsUIOnMainThread = true;
                // The two true arguments ask for a first check right away and force it whenever
                // the last check ran.
                _sparkle.StartLoop(true, true);

                Log.Debug("Updater checks started");
            }
            catch (Exception ex)
            {
                Log.Error("Caught exception trying to start update checker", ex);
            }
        }

        /// <summary>
        /// Resolves the appcast URL to use for updates.
        /// Falls back to the legacy URL if anything fails.
        /// </summary>
        /// <returns>Appcast URL to use for checking updates.</returns>
        private string ResolveAppcastUrl()
        {
            string legacyUrl = GetLegacyAppCastUrl();

            try
            {
                // Get region from VPN profiles
                string region = RolloutConfigService.GetRegionFromProfiles(_profileManager);
                // The region is mapped to its parent region before the rollout lookup.
                string parentRegion = Core.Constants.RegionMapping.GetParentRegion(region);
                string platformPath = GetPlatformPath();

                Log.Debug($"Resolving appcast URL: region={region}, parentRegion={parentRegion}, platform={platformPath}");

                RolloutConfigService rolloutService = new RolloutConfigService(platformPath, parentRegion);

                // Use Task.Run to avoid UI thread deadlock when calling .Result
                // This allows us to call async code from synchronous contexts safely
                string resolvedUrl = System.Threading.Tasks.Task.Run(() =>
                    rolloutService.ResolveAppcastUrlAsync(legacyUrl)
                ).GetAwaiter().GetResult();

                Log.Debug($"Resolved appcast URL: {resolvedUrl}");
                return resolvedUrl;
            }
            catch (Exception ex)
            {
                // Any error, whether from the region lookup or from the rollout service, ends up
                // here, so update checks still run against the legacy feed.
                Log.Warning($"Failed to resolve new appcast URL, using legacy: {ex.Message}");
                return legacyUrl;
            }
        }
    }
}
