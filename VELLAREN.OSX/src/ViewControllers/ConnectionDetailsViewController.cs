/*
 * A window that lists profiles in a table and shows the selected profile's connection details in a
 * text field. The constructor resolves a metrics client, the profiles bag and the view model from
 * the app container, records an analytic, and subscribes to change events. Each view model change
 * rebuilds the table's data source from Profiles on the main thread and hooks each profile's
 * PropertyChanged, so the details field follows the selected profile. Closing the window unhooks
 * those handlers and ends connection details reporting on every profile.
 */
using System.ComponentModel;
using AppKit;
using Autofac;
using Foundation;

using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.OSX.DI;
using VELLAREN.OSX.Model;
using VELLAREN.OSX.ViewControllers.DataModels;
using VELLAREN.OSX.ViewControllers.Model;

namespace VELLAREN.OSX.ViewControllers
{
    [Register ("ConnectionDetailsViewController")]
    public class ConnectionDetailsViewController : NSViewController, INSWindowDelegate
    {
        readonly IMetricsClient metricsClient;
        readonly ConnectableProfilesBag connectableProfilesBag;
        readonly ConnectionDetailsViewModel connectionDetailsViewModel;

        #region Constructors

        // Called when created from unmanaged code
        public ConnectionDetailsViewController (System.IntPtr handle) : base (handle)
        {
            // The services are resolved inside a lifetime scope that is disposed when the using
            // block ends, and the fields keep the resolved references.
            using (var lifetime = OsxAppContainer.Container.BeginLifetimeScope ()) {
                metricsClient = lifetime.Resolve<IMetricsClient> ();
                connectableProfilesBag = lifetime.Resolve<ConnectableProfilesBag> ();
                connectionDetailsViewModel = lifetime.Resolve<ConnectionDetailsViewModel> ();
            }

            // Records one CLICK_MENU_CONNECTION_DETAILS count each time this controller is
            // constructed.
            metricsClient.RecordAnalytic ("CLICK_MENU_CONNECTION_DETAILS", 1);
            connectableProfilesBag.PropertyChanged += (s, e) => HandleProfilesBagChange ();
            connectionDetailsViewModel.PropertyChanged += (s, e) =>
            {
                HandleConnectionDetailsModelChanged ();
            };
        }


        void RefreshChangesInProfileTable ()
        {
            // Table and field updates are dispatched to the main thread, as AppKit views expect to
            // be used there.
            InvokeOnMainThread (() =>
            {
                var profileTableDataSource = new ConnectableProfileTableDataSource
                {
                    Profiles = connectionDetailsViewModel.Profiles
                };

                // Removing before adding keeps one handler per profile however many times the
                // table is refreshed; closing the window removes it.
                foreach (var p in connectionDetailsViewModel.Profiles) {
                    p.PropertyChanged -= HandleProfilePropertyChanged;
                    p.PropertyChanged += HandleProfilePropertyChanged;
                }

                ProfileTableView.DataSource = profileTableDataSource;
                // The same remove-then-add pattern keeps one selection handler however many
                // refreshes run.
                ProfileTableView.SelectionDidChange -= HandleTableSelectionChange;
                ProfileTableView.SelectionDidChange += HandleTableSelectionChange;
                // ReloadData makes the table query the newly assigned data source.
                ProfileTableView.ReloadData ();
            });
        }


        void HandleConnectionDetailsModelChanged ()
        {
            RefreshChangesInProfileTable ();
        }

        void HandleProfilesBagChange ()
        {
            var profiles = connectionDetailsViewModel.Profiles;
        }

        void HandleTableSelectionChange (object? sender, System.EventArgs eventArgs)
        {
            // A fresh data source over the same Profiles list is built here only to index the
            // selected row.
            var profileTableDataSource = new ConnectableProfileTableDataSource
            {
                Profiles = connectionDetailsViewModel.Profiles
            };
            // A SelectedRow of -1 means no row is selected. The selection and the details text are
            // then cleared.
            if (ProfileTableView.SelectedRow == -1) {
                // Clear details text box if no row is selected
                connectionDetailsViewModel.SelectedProfile = null;
                ConnectionDetailsField.StringValue = "";
                return;
            }
            Log.Verbose ($"Selection changed. Selected profile index: {ProfileTableView.SelectedRow}. " +
                         $"Profile: {profileTableDataSource.Profiles[(int) ProfileTableView.SelectedRow].Profile.ProfileName}");
            // SelectedRow is a native integer and is cast to int for the list index. For example,
            // selecting the third row gives SelectedRow 2 and the third profile.
            connectionDetailsViewModel.SelectedProfile = profileTableDataSource.Profiles[(int) ProfileTableView.SelectedRow];
        }

        void HandleProfilePropertyChanged (object? sender, PropertyChangedEventArgs e)
        {
            InvokeOnMainThread (() =>
            {
                // A change on any hooked profile rewrites the field from the selected profile, not
                // from the sender. With nothing selected, the field becomes empty.
                ConnectionDetailsField.StringValue = connectionDetailsViewModel.SelectedProfile?.ConnectionDetails ?? "";
            });
        }

        [Outlet]
        NSTextField ConnectionDetailsField { get; set; } = null!;

        [Outlet]
        NSTableView ProfileTableView { get; set; } = null!;
        #endregion

        public override void ViewDidLoad ()
        {
            base.ViewDidLoad ();
            // Fills the table once when the view loads, before any view model change event
            // arrives.
            RefreshChangesInProfileTable ();
        }

        public override void ViewDidAppear ()
        {
            base.ViewDidAppear ();

            View.Window.Title = Core.Strings.ConnectionDetails;
            // Making this controller the window delegate is what gets WindowShouldClose called.
            View.Window.Delegate = this;
            ConnectionDetailsField.StringValue = "";
            // Sets the header of the table's first column.
            ProfileTableView.TableColumns ()[0].Title = Core.Strings.ConnectedProfilesHeader;
        }

        [Export ("windowShouldClose:")]
        public bool WindowShouldClose (NSObject sender)
        {
            Log.Debug ("Closing connection details window, stopping reporting for all profiles.");
            foreach (var p in connectionDetailsViewModel.Profiles) {
                p.PropertyChanged -= HandleProfilePropertyChanged;
                p.EndConnectionDetailsReporting ();
            }
            // Returning true lets the window close once the handlers are removed.
            return true;
        }

        void ReleaseDesignerOutlets ()
        {
            if (ConnectionDetailsField != null) {
                ConnectionDetailsField.Dispose ();
                ConnectionDetailsField = null;
            }
            if (ProfileTableView != null) {
                ProfileTableView.Dispose ();
                ProfileTableView = null;
            }
        }
    }
}
