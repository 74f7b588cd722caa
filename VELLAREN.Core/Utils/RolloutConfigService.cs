using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Utils
{
    /// <summary>
    /// Picks the appcast for a platform and region from the rollout server's config,
    /// &lt;RolloutServerUrl&gt;/&lt;platform&gt;/rollout-config.json: a JSON object mapping region names
    /// (and optionally "default", for any region not listed) to appcast URLs, e.g.
    /// {"us-east-1": "https://updates.example/OSX/us-east-1/appcast.xml", "default": "https://..."}.
    /// </summary>
    public class RolloutConfigService
    {
        public const string ConfigFileName = "rollout-config.json";
        public const string DefaultEntry = "default";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // A host label such as "us-east-1" or "eu-west-2".
        private static readonly Regex RegionLabel = new Regex(@"^[a-z]{2}-[a-z]+-\d+$");

        /// <summary>The rollout server's address; the app sets it from its Info.plist when it builds its container.</summary>
        public static string RolloutServerUrl { get; set; }

        private readonly string _platformPath;
        private readonly string _region;

        public RolloutConfigService(string platformPath, string region)
        {
            _platformPath = platformPath;
            _region = region;
        }

        /// <summary>
        /// The region label of the first stored profile whose config has a `remote` host carrying one
        /// (e.g. cvpn-endpoint-0123.prod.clientvpn.us-east-1.vendor.example → us-east-1); empty when none has.
        /// Configs that no longer exist are passed over.
        /// </summary>
        public static string GetRegionFromProfiles(IConnectionProfileManager profileManager)
        {
            foreach (var profile in profileManager.GetProfiles())
            {
                if (!File.Exists(profile.OvpnConfigFilePath))
                {
                    continue;
                }
                foreach (var line in File.ReadLines(profile.OvpnConfigFilePath))
                {
                    var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 2 || words[0] != "remote")
                    {
                        continue;
                    }
                    var region = words[1].ToLowerInvariant().Split('.').FirstOrDefault(RegionLabel.IsMatch);
                    if (region != null)
                    {
                        return region;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// The appcast URL the rollout config names for the region (else its "default" entry); legacyUrl when
        /// there is no config, no entry, or anything fails.
        /// </summary>
        public async Task<string> ResolveAppcastUrlAsync(string legacyUrl)
        {
            var configUrl = $"{RolloutServerUrl?.TrimEnd('/')}/{_platformPath}/{ConfigFileName}";
            try
            {
                using var response = await Http.GetAsync(configUrl);
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    Log.Information($"No rollout config at {configUrl}, using the legacy appcast {legacyUrl}");
                    return legacyUrl;
                }
                response.EnsureSuccessStatusCode();
                var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
                if ((!string.IsNullOrEmpty(_region) && entries.TryGetValue(_region, out var url) || entries.TryGetValue(DefaultEntry, out url))
                    && !string.IsNullOrWhiteSpace(url))
                {
                    Log.Information($"Rollout config {configUrl} names {url} for region '{_region}'");
                    return url;
                }
                Log.Information($"Rollout config {configUrl} has no entry for region '{_region}', using the legacy appcast {legacyUrl}");
                return legacyUrl;
            }
            catch (Exception ex)
            {
                Log.Warning($"Reading rollout config {configUrl} failed ({ex.Message}), using the legacy appcast {legacyUrl}");
                return legacyUrl;
            }
        }
    }
}
