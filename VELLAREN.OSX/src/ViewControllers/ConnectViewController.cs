/*
 * Shows the user's profiles in two stacked lists, connected and disconnected, and resizes the
 * window and list frames to fit how many each list holds. The constructor takes the shared profile
 * bag from the container. ViewDidLoad builds both lists and subscribes to the bag, and each later
 * bag change re-runs the refresh and handler registration. The refresh re-filters both data
 * sources, toggles the empty placeholders, then recomputes every frame top-down from the Connected
 * label, whose position is kept in originalConnectedViewFrameY. Profile events open a login
 * window, a compliance banner or an error alert on the main thread.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using AppKit;
using Autofac;
using CoreGraphics;
using Foundation;

using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.OSX.DI;
using VELLAREN.OSX.Utils;
using VELLAREN.OSX.ViewControllers.DataModels;
using VELLAREN.OSX.ViewControllers.Model;

namespace VELLAREN.OSX.ViewControllers
{
    /// <summary>
    /// Main window showing connected and disconnected profiles in two stacked collection views,
    /// resized to fit the number of profiles.
    /// </summary>
    [Register ("ConnectViewController")]
    public class ConnectViewController : NSViewController
    {
        /// <summary>
        /// Source of every profile shown here; both data sources and the handler registration read
        /// its ConnectableProfiles collection, and its PropertyChanged event drives every refresh.
        /// </summary>
        readonly ConnectableProfilesBag connectableProfilesBag;
        string? errorMessage;
        /// <summary>
        /// Used as the line spacing between items and counted twice per item when computing
        /// collection heights.
        /// </summary>
        readonly NFloat InterProfileItemPadding = 2;

        /// <summary>
        /// Layout constants in points, read by AdjustConnectedProfileViewSize. Each frame's Y is
        /// found by subtracting heights from the label above it, so positions assume AppKit's
        /// default bottom-left origin.
        /// </summary>
        const double ViewPadding = 20;
        const double InterCollectionViewSpace = 24;
        const double PaddingBetweenConnectedLabelAndCollectionView = 40;
        /// <summary>
        /// Used only as the height given to the Disconnected label's frame, not as a gap.
        /// </summary>
        const double PaddingBetweenDisconnectedLabelAndCollectionView = 20;
        const double ProfileItemHeight = 48.0;
        const double ProfileItemWidth = 400.0;
        /// <summary>
        /// Only enters the cap on the disconnected list's height, together with two view paddings.
        /// </summary>
        const double DisconnectedLabelHeight = 20.0;
        /// <summary>
        /// Top edge that the connected list hangs from. It is set in ConfigureCollectionView and
        /// recomputed after each window resize, and every other list frame is derived downward from
        /// it.
        /// </summary>
        NFloat originalConnectedViewFrameY;

        /// <summary>
        /// The window height is this minimum plus the content height of both lists, capped at
        /// MaxWindowHeight.
        /// </summary>
        static readonly NFloat MinWindowHeight = 180;
        /// <summary>
        /// Upper bound on the height passed to the window; beyond it the disconnected list is
        /// clamped to the space that remains.
        /// </summary>
        static readonly NFloat MaxWindowHeight = 520;

        /// <summary>
        /// Each reuse identifier is passed both to its data source and to RegisterClassForItem, so
        /// the two calls must use the same string for items to be created.
        /// </summary>
        const string DisconnectedProfileCollectionViewId = "DisconnectedProfileCollectionView";
        const string ConnectedProfileCollectionViewId = "ConnectedProfileCollectionView";

        /// <summary>
        /// Assigned in ConfigureCollectionView; they must not be used before ViewDidLoad runs,
        /// because refresh and layout read Data.Count from them.
        /// </summary>
        ConnectableProfileViewDataSource ConnectedProfileDataSource { get; set; } = null!;

        ConnectableProfileViewDataSource DisconnectedProfileDataSource { get; set; } = null!;

        #region Constructors

        // Called when created from unmanaged code
        public ConnectViewController (System.IntPtr handle) : base (handle)
        {
            // The scope is disposed when the block ends, and only the profile bag is kept in a
            // field, so the bag must remain usable after that scope ends.
            using (var lifetime = OsxAppContainer.Container.BeginLifetimeScope ()) {
                connectableProfilesBag = lifetime.Resolve<ConnectableProfilesBag> ();
                _ = lifetime.Resolve<IMetricsClient> ();
                _ = lifetime.Resolve<BannerMessageMetricsUtility> ();
            }
        }

        /// <summary>
        /// Runs once from ViewDidLoad. Order matters: layouts, data sources and
        /// originalConnectedViewFrameY must all exist before RefreshProfileViews, whose queued
        /// layout reads the counts and the label-based top edge.
        /// </summary>
        void ConfigureCollectionView ()
        {
            var nfloatZero = new NFloat (0);
            // Zero insets and zero inter-item spacing with 48-point rows and 2 points between
            // lines; the height arithmetic in AdjustConnectedProfileViewSize assumes these same
            // sizes.
            var layout = new NSCollectionViewFlowLayout {
                ItemSize = new CGSize (ProfileItemWidth, ProfileItemHeight),
                SectionInset = new NSEdgeInsets (nfloatZero, nfloatZero, nfloatZero, nfloatZero),
                MinimumInteritemSpacing = nfloatZero,
                MinimumLineSpacing = InterProfileItemPadding
            };
            // The connected list's top sits 40 points below the Connected label; this is
            // recomputed after the window is resized because the label moves.
            originalConnectedViewFrameY = (NFloat) (ConnectedCount.Frame.Y -
                                                    PaddingBetweenConnectedLabelAndCollectionView);
            ConnectedProfileCollection.WantsLayer = true;
            ConnectedProfileCollection.CollectionViewLayout = layout;

            // The disconnected list gets its own layout object built with the same values instead
            // of sharing the connected list's instance.
            var disconnectedProfileLayout = new NSCollectionViewFlowLayout {
                ItemSize = new CGSize (ProfileItemWidth, ProfileItemHeight),
                SectionInset = new NSEdgeInsets (nfloatZero, nfloatZero, nfloatZero, nfloatZero),
                MinimumInteritemSpacing = nfloatZero,
                MinimumLineSpacing = InterProfileItemPadding
            };
            DisconnectedProfileCollection.WantsLayer = true;
            DisconnectedProfileCollection.CollectionViewLayout = disconnectedProfileLayout;

            // Both data sources read the same profile bag and split it with complementary filters,
            // so every profile appears in exactly one list.
            ConnectedProfileDataSource = new ConnectableProfileViewDataSource (
                ConnectedProfileCollection,
                ConnectedProfileCollectionViewId,
                connectableProfilesBag.ConnectableProfiles,
                (ConnectableProfile p) => { return p.IsConnected; });

            DisconnectedProfileDataSource = new ConnectableProfileViewDataSource (
                DisconnectedProfileCollection,
                DisconnectedProfileCollectionViewId,
                connectableProfilesBag.ConnectableProfiles,
                (ConnectableProfile p) => { return !p.IsConnected; });

            // Both lists create ConnectableProfileItemController items, each under its own
            // identifier.
            ConnectedProfileCollection.RegisterClassForItem (typeof (ConnectableProfileItemController),
                ConnectedProfileCollectionViewId);
            DisconnectedProfileCollection.RegisterClassForItem (typeof (ConnectableProfileItemController),
                DisconnectedProfileCollectionViewId);

            // Labels are set first, then the initial refresh is queued, then handlers are attached
            // for profiles already in the bag.
            LocalizeLabels ();
            RefreshProfileViews ();
            RegisterProfileHandlers ();

            // Refreshes run on every bag change so profiles added later also get their event
            // handlers attached.
            connectableProfilesBag.PropertyChanged += (s, e) => { RefreshProfileViews (); };
            // A separate subscription, so every bag change both queues a refresh and re-attaches
            // handlers to any profile now in the bag.
            connectableProfilesBag.PropertyChanged += (s, e) => { RegisterProfileHandlers (); };
        }

        void LocalizeLabels ()
        {
            EmptyConnectedProfileView.StringValue = VELLAREN.Core.Strings.ConnectedProfilesListEmptyPlaceholder;
            EmptyDisconnectedProfileView.StringValue = VELLAREN.Core.Strings.DisconnectedProfilesListEmptyPlaceholder;
            DisconnectedLabel.StringValue = VELLAREN.Core.Strings.Disconnected;
            ConnectedCount.StringValue = VELLAREN.Core.Strings.Connected;
            // The connection limit from ConnectionCoordinator is inserted into the localized
            // format string for the note under the Connected label.
            ConnectedViewNote.StringValue = string.Format (VELLAREN.Core.Strings.MaximumAllowedProfilesLabel, VELLAREN.Core.ConnectionCoordinator.MaxConnections);
        }

        /// <summary>
        /// Attaches the three profile event handlers to every profile currently in the bag; it runs
        /// at setup and again after each bag change.
        /// </summary>
        void RegisterProfileHandlers ()
        {
            foreach (var profile in connectableProfilesBag.ConnectableProfiles) {
                // Unsubscribing first keeps one subscription per handler when this runs again for
                // profiles already in the bag.
                profile.ErrorAlertEventHandler -= HandleErrorAlertEvent;
                profile.BannerAppearEventHandler -= HandleBannerAppearEvent;
                profile.GetCredentialEventHandler -= HandleGetCredentialsEvent;

                profile.ErrorAlertEventHandler += HandleErrorAlertEvent;
                profile.BannerAppearEventHandler += HandleBannerAppearEvent;
                profile.GetCredentialEventHandler += HandleGetCredentialsEvent;
            }
        }

        /// <summary>
        /// Presents the login window with the event's task completion source, so the waiting
        /// connection resumes when the user submits or cancels.
        /// </summary>
        void HandleGetCredentialsEvent (object? sender, GetCredentialEvent e)
        {
            // Queues the work on the main thread and returns at once; the requesting connection
            // waits on the event's task completion source instead of on this handler.
            BeginInvokeOnMainThread (() =>
            {
                var storyboard = NSStoryboard.FromName (StoryboardIds.MainStoryBoardId, null);

                var loginViewController =
                    storyboard.InstantiateControllerWithIdentifier (StoryboardIds.LoginWindowControllerId) as
                        LoginViewController;

                // A missing storyboard entry or an unexpected controller type leaves the as-cast
                // null, and nothing is presented.
                if (loginViewController == null) {
                    return;
                }

                loginViewController.TaskCompletionSource = e.TaskToExecute;
                // The challenge flag and the challenge text and echo settings come from the
                // event's task arguments, so the login window can show a multi-factor prompt.
                loginViewController.UsingMFA = e.TaskArgs.ShouldChallenge;
                loginViewController.ChallengeText = e.TaskArgs.ChallengeText;
                loginViewController.ChallengeEcho = e.TaskArgs.ChallengeEcho;
                // A credential request arriving in the Disconnecting state is treated as a
                // rejected login and shows the incorrect-password message.
                loginViewController.ErrorMessage = e.ConnectionState == ConnectionState.Disconnecting
                    ? Core.Strings.UsernamePasswordIncorrectMessage
                    : null;
                // Shown as a modal window owned by this controller; the result reaches the
                // connection through the completion source set above.
                PresentViewControllerAsModalWindow (loginViewController);
            });
        }

        void HandleBannerAppearEvent (object? sender, BannerAppearEvent e)
        {
            // Runs synchronously on the main thread, unlike the other handlers, so the raising
            // thread waits until the banner has been presented.
            InvokeOnMainThread (() =>
            {
                var storyboard = NSStoryboard.FromName (StoryboardIds.MainStoryBoardId, null);
                var bannerMessageView = storyboard.InstantiateControllerWithIdentifier (
                    StoryboardIds.BannerMessageWindowControllerId) as BannerMessageAlertViewController;

                // As with the login window, nothing is shown if the storyboard does not yield a
                // banner controller.
                if (bannerMessageView == null) {
                    return;
                }

                // Only the event's compliance message is passed to the banner.
                bannerMessageView.BannerMessage = e.ComplianceMessage;
                PresentViewControllerAsModalWindow (bannerMessageView);
            });
        }

        void HandleErrorAlertEvent (object? sender, ErrorAlertEvent e)
        {
            BeginInvokeOnMainThread (() =>
            {
                // A plain alert with the event's message and a single localized OK button.
                var errorAlert = new NSAlert {
                    MessageText = e.ErrorMessage
                };
                errorAlert.AddButton (VELLAREN.Core.Strings.OK);
                // RunModal blocks the main thread until the alert is dismissed.
                errorAlert.RunModal ();
            });
        }

        void RefreshProfileViews ()
        {
            // Queued on the main thread because bag changes may be raised elsewhere, and every
            // step here touches views.
            BeginInvokeOnMainThread (() =>
            {
                // Each data source re-reads the bag through its connected or disconnected filter,
                // so a profile whose state changed moves to the other list.
                ConnectedProfileDataSource.RefreshData ();
                DisconnectedProfileDataSource.RefreshData ();

                // The empty placeholders are shown only when their list has no items.
                EmptyConnectedProfileView.Hidden = ConnectedProfileDataSource.Data.Count > 0;
                EmptyConnectedProfileBox.Hidden = ConnectedProfileDataSource.Data.Count > 0;
                EmptyDisconnectedProfileView.Hidden = DisconnectedProfileDataSource.Data.Count > 0;
                EmptyDisconnectedProfileBox.Hidden = DisconnectedProfileDataSource.Data.Count > 0;

                // Must follow the data refresh, since the layout sizes both lists from the new
                // counts.
                AdjustConnectedProfileViewSize ();
            });
        }

        /// <summary>
        /// Lays out both lists top-down from the Connected label. An empty list still reserves one
        /// row for its placeholder. Each row takes 48 + 2*2 = 52 points, so 3 connected profiles
        /// need 156 points.
        /// </summary>
        void AdjustConnectedProfileViewSize ()
        {
            // Row count for the connected list; zero profiles still count as one row so the
            // placeholder has room.
            int itemCount = ConnectedProfileDataSource.Data.Count == 0 ? 1 : ConnectedProfileDataSource.Data.Count;
            double connectedCollectionHeight = itemCount * (ProfileItemHeight + (InterProfileItemPadding * 2));
            // Bottom edge of the connected list. Example: with ConnectedCount at Y 400 the top
            // edge is 360, and 2 connected rows (104 points) put this at 256.
            double connectedProfileViewFrameY = originalConnectedViewFrameY - connectedCollectionHeight;

            // The Disconnected label sits 24 points below the connected list; continuing the
            // example, 256 − 24 = 232.
            double disconnectedLabelFrameY = connectedProfileViewFrameY - InterCollectionViewSpace;

            // Zero disconnected profiles also reserve one row for the placeholder.
            int disconnectedItemCount = DisconnectedProfileDataSource.Data.Count == 0 ? 1 : DisconnectedProfileDataSource.Data.Count;
            double disconnectedCollectionHeight = disconnectedItemCount * (ProfileItemHeight + (InterProfileItemPadding * 2));

            // Space left below the Disconnected label after two paddings and the label height;
            // with the label at 232 this is 232 − 40 − 20 = 172.
            double maxAllowableOptionalCollectionHeight = disconnectedLabelFrameY - (ViewPadding * 2) - DisconnectedLabelHeight;
            // Bottom of the disconnected list: label Y minus one padding minus list height; 3 rows
            // (156) give 232 − 20 − 156 = 56.
            double disconnectedProfileViewFrameY = disconnectedLabelFrameY - ViewPadding - disconnectedCollectionHeight;

            // The empty disconnected placeholder box is always pinned one padding above the bottom
            // of the view, whatever the counts.
            const int emptyDisconnectProfileBoxFrameY = 0;

            // Adjust window size per profile count
            if (View.Window != null) {
                // Sum of both lists' heights, each already including the single placeholder row
                // when empty.
                double totalWindowContentHeight = connectedCollectionHeight + disconnectedCollectionHeight;
                // Example: 2 connected and 3 disconnected rows give 180 + 104 + 156 = 440; 6 and 4
                // rows give 700, capped at 520.
                var adjustedWindowHeight = (NFloat) (MinWindowHeight + totalWindowContentHeight);
                // Any height above the maximum is replaced by the maximum, so the window never
                // grows past 520 points from here.
                adjustedWindowHeight = adjustedWindowHeight > MaxWindowHeight
                    ? MaxWindowHeight
                    : adjustedWindowHeight;
                // Only the height of the window's frame changes; the new frame is applied with
                // display set to true.
                var windowFrame = View.Window.Frame;
                windowFrame.Height = adjustedWindowHeight;
                View.Window.SetFrame (windowFrame, true);

                // recalculate connected profile frame
                originalConnectedViewFrameY = (NFloat) (ConnectedCount.Frame.Y -
                                                        PaddingBetweenConnectedLabelAndCollectionView);
                // These recomputed values replace the pre-resize ones computed above, and the
                // frames set below use them.
                connectedProfileViewFrameY = originalConnectedViewFrameY - connectedCollectionHeight;

                // recalculate disconnected profile frame
                disconnectedLabelFrameY = connectedProfileViewFrameY - InterCollectionViewSpace;
                maxAllowableOptionalCollectionHeight = disconnectedLabelFrameY - (ViewPadding * 2) - DisconnectedLabelHeight;
                disconnectedProfileViewFrameY = disconnectedLabelFrameY - ViewPadding - disconnectedCollectionHeight;
            }

            // Every Y below is raised by one view padding. In the example the connected scroll
            // view gets Y 256 + 20 = 276 and height 104.
            ConnectedProfileScrollView.Frame = new CGRect (
                ConnectedProfileScrollView.Frame.X,
                connectedProfileViewFrameY + ViewPadding,
                ConnectedProfileScrollView.Frame.Width,
                connectedCollectionHeight);
            // The label frame continues the example at Y 232 + 20 = 252, with a height of 20.
            DisconnectedLabel.Frame = new CGRect (
                DisconnectedLabel.Frame.X,
                disconnectedLabelFrameY + ViewPadding,
                DisconnectedLabel.Frame.Width,
                PaddingBetweenDisconnectedLabelAndCollectionView);

            // adjust frame only if it's exceeding allowable space
            if (disconnectedCollectionHeight > maxAllowableOptionalCollectionHeight) {
                // Clamped case: with 4 disconnected rows (208 > 172) the list starts at the bottom
                // and is cut to 172 points, so its scroll view must scroll to reach the rest.
                disconnectedProfileViewFrameY = 0;
                disconnectedCollectionHeight = maxAllowableOptionalCollectionHeight;
            }

            // The scroll view, not the collection view, receives the computed frame; the example
            // with 3 rows gives Y 56 + 20 = 76 and height 156.
            DisconnectedProfileScrollView.Frame = new CGRect (
                DisconnectedProfileScrollView.Frame.X,
                disconnectedProfileViewFrameY + ViewPadding,
                DisconnectedProfileScrollView.Frame.Width,
                disconnectedCollectionHeight);
            // Only the placeholder box's Y changes; its X, width and height are kept from the
            // current frame.
            EmptyDisconnectedProfileBox.Frame = new CGRect (
                EmptyDisconnectedProfileBox.Frame.X,
                emptyDisconnectProfileBoxFrameY + ViewPadding,
                EmptyDisconnectedProfileBox.Frame.Width,
                EmptyDisconnectedProfileBox.Frame.Height);
        }

        #endregion

        /// <summary>
        /// The Connected label; its Y is the anchor from which the whole layout is computed.
        /// </summary>
        [Outlet]
        NSTextField ConnectedCount { get; set; } = null!;

        [Outlet]
        NSCollectionView ConnectedProfileCollection { get; set; } = null!;

        /// <summary>
        /// Resized by AdjustConnectedProfileViewSize in place of the collection view it contains.
        /// </summary>
        [Outlet]
        NSScrollView ConnectedProfileScrollView { get; set; } = null!;

        [Outlet]
        NSTextField ConnectedViewNote { get; set; } = null!;

        [Outlet]
        NSTextField DisconnectedLabel { get; set; } = null!;

        [Outlet]
        NSCollectionView DisconnectedProfileCollection { get; set; } = null!;

        [Outlet]
        NSScrollView DisconnectedProfileScrollView { get; set; } = null!;

        /// <summary>
        /// Shown together with EmptyConnectedProfileView only while the connected list has no
        /// items.
        /// </summary>
        [Outlet]
        NSBox EmptyConnectedProfileBox { get; set; } = null!;

        [Outlet]
        NSTextField EmptyConnectedProfileView { get; set; } = null!;

        /// <summary>
        /// Besides being hidden when disconnected profiles exist, this box is repositioned on every
        /// layout pass.
        /// </summary>
        [Outlet]
        NSBox EmptyDisconnectedProfileBox { get; set; } = null!;

        [Outlet]
        NSTextField EmptyDisconnectedProfileView { get; set; } = null!;

        #region View lifecycle

        /// <summary>
        /// Sets up lists, data and subscriptions once the outlets are connected.
        /// </summary>
        public override void ViewDidLoad ()
        {
            base.ViewDidLoad ();
            Log.Debug ("macOS viewDidLoad");
            ConfigureCollectionView ();
        }

        /// <summary>
        /// The first layout pass, queued during ViewDidLoad, may run before a window exists, so the
        /// window-resize branch is run again here.
        /// </summary>
        public override void ViewDidAppear ()
        {
            base.ViewDidAppear ();
            // Layout is redone here because the window is not yet attached during ViewDidLoad, so
            // the window-resize branch was skipped then.
            AdjustConnectedProfileViewSize ();
            // The window title is set only here, after the view is attached to a window.
            View.Window.Title = VELLAREN.Core.Strings.AppName;
        }

        #endregion


        /// <summary>
        /// Disposes each connected outlet and sets it to null; the null checks mean outlets that
        /// are already cleared are skipped.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (ConnectedCount != null) {
                ConnectedCount.Dispose ();
                ConnectedCount = null;
            }
            if (ConnectedProfileCollection != null) {
                ConnectedProfileCollection.Dispose ();
                ConnectedProfileCollection = null;
            }
            if (ConnectedProfileScrollView != null) {
                ConnectedProfileScrollView.Dispose ();
                ConnectedProfileScrollView = null;
            }
            if (ConnectedViewNote != null) {
                ConnectedViewNote.Dispose ();
                ConnectedViewNote = null;
            }
            if (DisconnectedLabel != null) {
                DisconnectedLabel.Dispose ();
                DisconnectedLabel = null;
            }
            if (DisconnectedProfileCollection != null) {
                DisconnectedProfileCollection.Dispose ();
                DisconnectedProfileCollection = null;
            }
            if (DisconnectedProfileScrollView != null) {
                DisconnectedProfileScrollView.Dispose ();
                DisconnectedProfileScrollView = null;
            }
            if (EmptyConnectedProfileBox != null) {
                EmptyConnectedProfileBox.Dispose ();
                EmptyConnectedProfileBox = null;
            }
            if (EmptyConnectedProfileView != null) {
                EmptyConnectedProfileView.Dispose ();
                EmptyConnectedProfileView = null;
            }
            if (EmptyDisconnectedProfileView != null) {
                EmptyDisconnectedProfileView.Dispose ();
                EmptyDisconnectedProfileView = null;
            }
            if (EmptyDisconnectedProfileBox != null) {
                EmptyDisconnectedProfileBox.Dispose ();
                EmptyDisconnectedProfileBox = null;
            }
        }
    }
}
