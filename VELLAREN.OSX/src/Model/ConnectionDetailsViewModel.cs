using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.OSX.ViewControllers.Model;

namespace VELLAREN.OSX.Model
{
    public class ConnectionDetailsViewModel : INotifyPropertyChanged
    {
        private readonly ConnectableProfilesBag _connectableProfilesBag;
        private ConnectableProfile? selectedProfile;
        private int lastProfilesCount;

        public event PropertyChangedEventHandler PropertyChanged;

        public ConnectionDetailsViewModel(ConnectableProfilesBag connectableProfilesBag)
        {
            _connectableProfilesBag = connectableProfilesBag;
        }
        public List<ConnectableProfile> Profiles
        {
            get
            {

                // Only profiles that report connection details, ordered by name.
                List<ConnectableProfile> profiles = _connectableProfilesBag
                    .ConnectableProfiles.Where((p) => p.ShouldShowConnectionDetails).OrderBy(p => p.Profile.ProfileName).ToList();
                // When the visible count changes, the selection is dropped (ending its reporting)
                // and listeners are notified. For example, three profiles shown and one removed
                // leaves two, and the selection clears. A change that keeps the count the same
                // does not reset it.
                if (lastProfilesCount != profiles.Count)
                {
                    lastProfilesCount = profiles.Count;
                    SelectedProfile = null;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Profile"));
                }

                return profiles;
            }
        }

        public ConnectableProfile? SelectedProfile
        {
            get => selectedProfile;
            set
            {
                // Stops reporting on the previous profile before switching. This keeps at most one
                // profile reporting through this model.
                selectedProfile?.EndConnectionDetailsReporting();
                selectedProfile = value;

                if (selectedProfile == null)
                {
                    Log.Verbose("No profile was selected.");
                    return;
                }
                Log.Verbose("Selected profile: " + selectedProfile?.Profile.ProfileName + " in ConnectionDetailsWindow");


                selectedProfile?.StartConnectionDetailsReporting();
            }
        }
    }
}
