/*
 * Lists the saved connection profiles in a table and lets the user delete them. The profile
 * manager and metrics client are resolved from the app's Autofac container when the controller is
 * created. AwakeFromNib binds the table to a data source filled from the manager, and it enables
 * Delete only while a row is selected, rechecking on every selection change and on every
 * ProfileListChanged event. Deleting removes the selected profile by name, records success or
 * failure metrics and shows an alert on failure.
 */
using System;

using AppKit;
using VELLAREN.OSX.Profile;
using VELLAREN.Core;
using Autofac;
using VELLAREN.OSX.DI;
using VELLAREN.Core.Metrics;

namespace VELLAREN.OSX.ViewControllers
{
    using Foundation;

    [Register("ManageProfilesViewController")]
    public class ManageProfilesViewController : NSViewController, INSWindowDelegate
    {
        private IConnectionProfileManager profileManager;
        private IMetricsClient metricsClient;
        public ManageProfilesViewController (IntPtr handle) : base (handle)
        {
            using var scope = OsxAppContainer.Container.BeginLifetimeScope();
            profileManager = scope.Resolve<IConnectionProfileManager>();
            metricsClient = scope.Resolve<IMetricsClient>();
        }

        /// <summary>
        /// Set to true in WindowShouldClose and never reset, so other code can tell that the window
        /// has begun closing.
        /// </summary>
        public bool IsClosing { get; private set; }

        [Outlet]
        private NSButton AddProfileButton { get; set; }

        [Outlet]
        private NSButton DeleteProfileButton { get; set; }

        [Outlet]
        private NSButton DoneButton { get; set; }

        [Outlet]
        private NSTableColumn ProfileColumn { get; set; }

        [Outlet]
        private NSTableView ProfileTable { get; set; }

        [Outlet]
        private NSTextFieldCell SavedProfilesLabel { get; set; }

        /// <summary>
        /// This outlet is separate from ProfileTable: it only gets its first column's localized
        /// title, while ProfileTable receives the data source and the delegate.
        /// </summary>
        [Outlet]
        private NSTableView TableView { get; set; }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            //This seems to be the way for setting a localized column header on a table view
            TableView.TableColumns()[0].Title = Strings.Profiles;

            ProfileTableDataSource dataSource = new ProfileTableDataSource();
            // The data source holds the list that GetProfiles returns at this moment, and later
            // reloads read rows through this same data source.
            dataSource.Profiles = profileManager.GetProfiles();
            // If the outlet is unbound, a new table is created so the assignments below have a
            // target.
            if (ProfileTable == null)
                ProfileTable = new NSTableView();
            ProfileTable.DataSource = dataSource;

            var tableDelegate = new ProfileTableDelegate(dataSource);
            tableDelegate.SelectionChange += () =>
            {
                DeleteProfileButton.Enabled =  ProfileTable.SelectedRowCount > 0;
            };
            ProfileTable.Delegate = tableDelegate;

            // Keeps the table and the Delete button's state in step with additions or removals
            // reported by the manager.
            profileManager.ProfileListChanged += (s, e) =>
            {
                ProfileTable.ReloadData();
                DeleteProfileButton.Enabled =  ProfileTable.SelectedRowCount > 0;
            };
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            DeleteProfileButton.Enabled = ProfileTable.SelectedRowCount > 0;
            View.Window.WeakDelegate = this;
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            View.Window.Title = Strings.ManageProfiles;

            AddProfileButton.Title = Strings.AddProfile;
            DeleteProfileButton.Title = Strings.DeleteProfile;

            SavedProfilesLabel.StringValue = Strings.SavedProfiles;

            DoneButton.Title = Strings.Done;
        }

        [Action("DoneButtonClicked:")]
        private void DoneButtonClicked(NSObject sender)
        {
            // PerformClose, unlike Close, goes through windowShouldClose:, so IsClosing gets set.
            View.Window.PerformClose (DoneButton);
        }

        [Action("DeleteProfileButtonClicked:")]
        private void DeleteProfileButtonClicked(NSObject sender)
        {
            nint index = ProfileTable.SelectedRow;
            if (index != -1)
            {
                // This assumes the table's rows are in the same order as the list GetProfiles
                // returns now. For example, selected row 2 maps to the third profile in that list.
                var profileToRemoveName = profileManager.GetProfiles()[(int)index].ProfileName;
                try
                {
                    profileManager.RemoveProfile(profileToRemoveName);
                    // The error metric is still recorded on success, with value 0, so both
                    // outcomes are counted under that metric.
                    metricsClient.RecordAnalytic("PROFILE_DELETED", 1, "", "");
                    metricsClient.RecordMetric("PROFILE_DELETE_ERROR", 0);
                }
                catch (Exception ex)
                {
                    metricsClient.RecordMetric("PROFILE_DELETE_ERROR", 1);
                    metricsClient.RecordAnalytic("PROFILE_DELETE_ERROR", 1, ex.ToString(), "");
                    // The alert names the profile that could not be removed and blocks until the
                    // user presses OK.
                    var alert = new NSAlert{MessageText = String.Format(Strings.RemoveProfileError, profileToRemoveName)};
                    alert.AddButton(Strings.OK);
                    alert.RunModal();
                }
            }
            // The table reloads even when nothing was selected or removal failed, so it matches
            // the manager either way.
            ProfileTable.ReloadData();
        }

        [Export ("windowShouldClose:")]
        public bool WindowShouldClose (Foundation.NSObject sender)
        {
            IsClosing = true;

            return true;
        }

        /// <summary>
        /// Disposes each bound outlet and clears it. The null checks skip outlets that were never
        /// bound or were already released.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (AddProfileButton != null)
            {
                AddProfileButton.Dispose();
                AddProfileButton = null;
            }

            if (DeleteProfileButton != null)
            {
                DeleteProfileButton.Dispose();
                DeleteProfileButton = null;
            }

            if (DoneButton != null)
            {
                DoneButton.Dispose();
                DoneButton = null;
            }

            if (SavedProfilesLabel != null)
            {
                SavedProfilesLabel.Dispose();
                SavedProfilesLabel = null;
            }

            if (ProfileColumn != null)
            {
                ProfileColumn.Dispose();
                ProfileColumn = null;
            }

            if (ProfileTable != null)
            {
                ProfileTable.Dispose();
                ProfileTable = null;
            }

            if (TableView != null)
            {
                TableView.Dispose();
                TableView = null;
            }
        }
    }
}
