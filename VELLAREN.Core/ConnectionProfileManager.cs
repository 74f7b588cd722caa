/*
 * Validates, stores and removes OpenVPN connection profiles, keeping an in-memory list that
 * mirrors metadata.json. The constructor loads the file once. AddProfile and RemoveProfile each
 * take one lock, write the would-be list to disk first and only then change the in-memory list, so
 * a write that throws leaves memory and file in agreement. ProfileListChanged is raised after the
 * lock is released. CheckMetadataSchemaVersion re-reads the file on its own and is not part of
 * loading.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core
{
    /// <summary>
    /// Keeps the profiles in a JSON metadata file under &lt;data folder&gt;/ConnectionProfiles; each profile's
    /// OpenVPN config stays where the user keeps it.
    /// </summary>
    public class ConnectionProfileManager : IConnectionProfileManager
    {
        /// <summary>
        /// Written into every save; a stored value above it makes CheckMetadataSchemaVersion raise
        /// its event.
        /// </summary>
        public const int MetadataSchemaVersion = 1;
        public const int MaxProfileNameLen = 64;
        /// <summary>
        /// 1024 * 1024 = 1048576 bytes; a config of exactly that size is still accepted, one byte
        /// more is rejected.
        /// </summary>
        public const long MaxConfigFileSize = 1024 * 1024;
        public const string MetadataFileName = "metadata.json";

        /// <summary>
        /// Letters, decimal digits, space, hyphen, underscore, dot and parentheses only; the +
        /// needs at least one character, so an empty name fails here.
        /// </summary>
        private static readonly Regex ValidProfileName = new(@"^[\p{L}\p{Nd} \-_.()]+$");

        private readonly object _lock = new();
        private readonly List<OvpnConnectionProfile> _profiles;
        /// <summary>
        /// Wraps the same list rather than a copy, so a caller holding it sees later adds and
        /// removes without calling GetProfiles again.
        /// </summary>
        private readonly ReadOnlyCollection<OvpnConnectionProfile> _profilesView;

        public event EventHandler<ProfileListChangedEventArgs> ProfileListChanged;
        public event EventHandler UnsupportedMetadataSchemaVersionDetected;

        /// <summary>Creates &lt;appDataFolderPath&gt;/ConnectionProfiles and loads the stored profiles; file system errors propagate.</summary>
        public ConnectionProfileManager(string appDataFolderPath)
        {
            var profilesFolder = Path.Combine(appDataFolderPath, "ConnectionProfiles");
            Directory.CreateDirectory(profilesFolder);
            MetadataFilePath = Path.Combine(profilesFolder, MetadataFileName);
            // No file, or a file holding JSON null, gives an empty list; malformed JSON throws
            // from the constructor.
            _profiles = ReadMetadata()?.Profiles ?? new List<OvpnConnectionProfile>();
            _profilesView = _profiles.AsReadOnly();
        }

        public string MetadataFilePath { get; }

        public ReadOnlyCollection<OvpnConnectionProfile> GetProfiles() => _profilesView;

        public void AddProfile(string profileName, string ovpnConfigFilePath)
        {
            OvpnConnectionProfile profile;
            lock (_lock)
            {
                // Length is checked before the pattern, so an overlong name always reports
                // ProfileNameTooLongException, whatever characters it holds.
                if (profileName.Length > MaxProfileNameLen)
                    throw new ProfileNameTooLongException(MaxProfileNameLen);
                if (!ValidProfileName.IsMatch(profileName))
                    throw new ProfileNameValidationException(profileName);
                // Case is ignored here, so "Work" is refused when "work" exists.
                if (_profiles.Any(p => string.Equals(p.ProfileName, profileName, StringComparison.OrdinalIgnoreCase)))
                    throw new DisplayNameTakenException(profileName);

                // A relative path is resolved against the current directory, and the absolute path
                // is what the profile stores.
                var configPath = Path.GetFullPath(ovpnConfigFilePath);
                string configText;
                // Opening raises FileNotFoundException / UnauthorizedAccessException as the file system does.
                using (var stream = File.OpenRead(configPath))
                {
                    // The size comes from the open stream, so the check is made before any text is
                    // read.
                    if (stream.Length > MaxConfigFileSize)
                        throw new FileSizeLimitExceededException(configPath, MaxConfigFileSize, stream.Length);
                    configText = new StreamReader(stream).ReadToEnd();
                }
                // The validator's result, when not null, is cut at the first dot; for example
                // "cvpn-endpoint-12.a.b" gives "cvpn-endpoint-12", which passes the prefix test
                // below, while a null result gives "" and so an empty endpoint id. Anything the
                // validator throws propagates before the file is written.
                var firstLabel = OvpnConfigValidator.Validate(configPath, configText)?.Split('.')[0] ?? "";
                profile = new OvpnConnectionProfile
                {
                    ProfileName = profileName,
                    OvpnConfigFilePath = configPath,
                    CvpnEndpointId = firstLabel.StartsWith("cvpn-endpoint-") ? firstLabel : ""
                };
                // Newest first, as the connect window lists them.
                WriteMetadata(_profiles.Prepend(profile));
                // Inserted at index 0 to keep memory in the same order as the Prepend just
                // written.
                _profiles.Insert(0, profile);
            }
            // Raised outside the lock, so handlers that call GetProfiles or AddProfile do not run
            // while the lock is held.
            ProfileListChanged?.Invoke(this, new ProfileListChangedEventArgs(ProfileListChangedEventArgs.ProfileOperation.Added, profile));
        }

        public void RemoveProfile(string profileName)
        {
            OvpnConnectionProfile profile;
            lock (_lock)
            {
                // This match is exact and case-sensitive, unlike the duplicate check in
                // AddProfile.
                profile = _profiles.FirstOrDefault(p => p.ProfileName == profileName)
                    ?? throw new ArgumentException($"No profile named \"{profileName}\"", nameof(profileName));
                // The list without the profile is written before the in-memory removal, for the
                // same reason as in AddProfile.
                WriteMetadata(_profiles.Where(p => p != profile));
                _profiles.Remove(profile);
            }
            ProfileListChanged?.Invoke(this, new ProfileListChangedEventArgs(ProfileListChangedEventArgs.ProfileOperation.Removed, profile));
        }

        /// <summary>Raises UnsupportedMetadataSchemaVersionDetected when the stored metadata is newer than this code.</summary>
        public void CheckMetadataSchemaVersion()
        {
            // A missing file counts as version 0 and never raises; for example a stored version 2
            // against this code's 1 raises the event. Malformed JSON throws.
            if ((ReadMetadata()?.SchemaVersion ?? 0) > MetadataSchemaVersion)
                UnsupportedMetadataSchemaVersionDetected?.Invoke(this, EventArgs.Empty);
        }

        private class MetadataFile
        {
            public int SchemaVersion { get; set; }
            public List<OvpnConnectionProfile> Profiles { get; set; } = new();
        }

        /// <summary>
        /// Returns null only when the file does not exist; every call reads the whole file again.
        /// </summary>
        private MetadataFile? ReadMetadata() =>
            File.Exists(MetadataFilePath) ? JsonSerializer.Deserialize<MetadataFile>(File.ReadAllText(MetadataFilePath)) : null;

        private void WriteMetadata(IEnumerable<OvpnConnectionProfile> profiles)
        {
            // Every save writes the current schema version, whatever version the loaded file had.
            var json = JsonSerializer.Serialize(new MetadataFile { SchemaVersion = MetadataSchemaVersion, Profiles = profiles.ToList() },
                new JsonSerializerOptions { WriteIndented = true });
            var tempPath = MetadataFilePath + ".tmp";
            File.WriteAllText(tempPath, json);
            // The text goes to a side file that then replaces metadata.json with overwrite, so a
            // write that fails part way leaves the previous metadata.json in place.
            File.Move(tempPath, MetadataFilePath, true);
        }
    }
}
