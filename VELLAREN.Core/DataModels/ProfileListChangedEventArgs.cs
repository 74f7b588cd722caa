/*
 * Carries whether a profile was added or removed, and which one, to ProfileListChanged handlers.
 */
using VELLAREN.Core.Metadata;
namespace VELLAREN.Core.DataModels
{
    public class ProfileListChangedEventArgs : EventArgs
    {
        public enum ProfileOperation
        {
            Added,
            Removed
        }

        public ProfileListChangedEventArgs(ProfileOperation operation, OvpnConnectionProfile profile)
        {
            Operation = operation;
            Profile = profile;
        }

        public ProfileOperation Operation { get; }
        public OvpnConnectionProfile Profile { get; }
    }
}
