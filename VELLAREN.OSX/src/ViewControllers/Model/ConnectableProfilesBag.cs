/*
 * Keeps an observable list of ConnectableProfile wrappers that mirrors the profile manager's list.
 * Any change to the list, or to any registered wrapper's properties, raises one PropertyChanged
 * named "ConnectableProfiles". The list is built from GetProfiles on first access, and later
 * additions and removals reported by ProfileListChanged are applied to it. The derived properties
 * are recomputed on every read, so listeners query them again after each notification.
 */
using Autofac;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using VELLAREN.Core;
using VELLAREN.Core.DataModels;

namespace VELLAREN.OSX.ViewControllers.Model
{
    public class ConnectableProfilesBag : INotifyPropertyChanged
    {
        private readonly Lazy<ObservableCollection<ConnectableProfile>> _allProfiles;
        private readonly IConnectionProfileManager _profileManager;

        public event PropertyChangedEventHandler PropertyChanged;

        public ConnectableProfilesBag(IConnectionProfileManager profileManager)
        {
            _profileManager = profileManager;
            // Loading waits until a list-based property is first read. Each wrapper is registered
            // before the collection-level handler is attached.
            _allProfiles = new Lazy<ObservableCollection<ConnectableProfile>>(() =>
            {
                var profilesCollection = new ObservableCollection<ConnectableProfile>(
                    _profileManager.GetProfiles().Select(ConnectableProfile.Init).ToList());

                foreach (var profile in profilesCollection)
                {
                    RegisterProfile(profile);
                }

                profilesCollection.CollectionChanged += (s, e) =>
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ConnectableProfiles"));

                return profilesCollection;
            });

            _profileManager.ProfileListChanged += (s, e) =>
            {
                switch (e.Operation)
                {
                    case ProfileListChangedEventArgs.ProfileOperation.Added:
                        var profile = ConnectableProfile.Init(e.Profile);
                        // New profiles go to the front of the list. The insert raises its
                        // notification before the wrapper is registered.
                        this.ConnectableProfiles.Insert(0, profile);
                        RegisterProfile(profile);
                        break;
                    case ProfileListChangedEventArgs.ProfileOperation.Removed:
                        // Wrappers are matched with == on the underlying profile, and First throws
                        // if nothing matches.
                        var toRemove = this.ConnectableProfiles.First(vm => vm.Profile == e.Profile);
                        this.ConnectableProfiles.Remove(toRemove);
                        break;
                    default:
                        // Any operation other than Added or Removed throws from inside the
                        // manager's event.
                        throw new NotSupportedException($"Profile operation {e.Operation} is not supported.");
                }
            };
        }

        public ObservableCollection<ConnectableProfile> ConnectableProfiles => _allProfiles.Value; 

        public List<ConnectableProfile> ConnectedProfiles => 
            _allProfiles.Value.Where(p => p.IsConnected).ToList(); 

        /// <summary>
        /// Null when no profile is establishing a connection.
        /// </summary>
        public ConnectableProfile CurrentlyConnectingProfile => 
            _allProfiles.Value.FirstOrDefault(p => p.IsOngoingConnectionEstablishmentState); 

        /// <summary>
        /// True when there are no profiles, because All returns true for an empty list.
        /// </summary>
        public Boolean AllowProfilesManagement => 
            this.ConnectableProfiles.All(p => p.State == ConnectionState.Disconnected); 

        public bool AllowConnectionDetails => 
            this.ConnectableProfiles.Any(p => p.ShouldShowConnectionDetails); 

        private void RegisterProfile(ConnectableProfile profile)
        {
            profile.PropertyChanged +=
                (s, e) => PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs("ConnectableProfiles"));
        }
    }
}
