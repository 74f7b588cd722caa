using VELLAREN.Core.Metadata;
using System.Collections.ObjectModel;
using VELLAREN.Core.DataModels;

namespace VELLAREN.Core
{
    /// <summary>
    /// The store of connection profiles under the app data folder's ConnectionProfiles.
    /// </summary>
    public interface IConnectionProfileManager
    {
        event EventHandler<ProfileListChangedEventArgs> ProfileListChanged;
        event EventHandler UnsupportedMetadataSchemaVersionDetected;

        /// <summary>A read-only view over the live list: the same instances, in the same order.</summary>
        ReadOnlyCollection<OvpnConnectionProfile> GetProfiles();
        void AddProfile(string profileName, string ovpnConfigFilePath);
        void RemoveProfile(string profileName);
        void CheckMetadataSchemaVersion();
    }
}
