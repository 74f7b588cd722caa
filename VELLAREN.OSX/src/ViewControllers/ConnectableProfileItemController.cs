/*
 * A collection view item that exposes one ConnectableProfile's state to Cocoa bindings through
 * properties exported under key names. BindModel swaps in a model between WillChangeValue and
 * DidChangeValue calls for every key in BindableKeys, so bound controls reread all exported
 * values. It then tags the button and status label with accessibility identifiers built from the
 * profile name. Until a model is bound, the exported getters return default values through the two
 * Safe helpers.
 */
using System;

using AppKit;
using Foundation;

using VELLAREN.Core.DataModels;

namespace VELLAREN.OSX.ViewControllers
{
    [Register ("ConnectableProfileItemController")]
    public class ConnectableProfileItemController : NSCollectionViewItem
    {
        VELLAREN.OSX.ViewControllers.Model.ConnectableProfile? connectableProfile;
        /// <summary>
        /// Holds the same eight names as the Export attributes below. An exported key missing from
        /// this list would not be refreshed when BindModel swaps the model.
        /// </summary>
        readonly string[] BindableKeys = new string[] {
            "IsConnected",
            "IsDisconnected",
            "IsTransitioning",
            "IsNotTransitioning",
            "ProfileStatusLabel",
            "ConnectButtonEnabled",
            "ConnectButtonTitle",
            "ProfileName",
        };

        public void BindModel (VELLAREN.OSX.ViewControllers.Model.ConnectableProfile model)
        {
            // Observers are told before the field changes and again after it, so they drop the old
            // values and read the new ones.
            WillChangeAllKeys ();
            connectableProfile = model;
            DidChangeAllKeys ();

            // Workaround for exposing profile controller element IDs for macOS UI testing
            connectButton.SetValueForKey (new Foundation.NSString ("ConnectWindow_" + connectableProfile.Profile.ProfileName + "_ButtonId"), new Foundation.NSString ("accessibilityIdentifier"));
            // For a profile named Work, the identifiers become ConnectWindow_Work_ButtonId and
            // ConnectWindow_Work_ConnectionStatusLabelId.
            connectionStatus.SetValueForKey (new Foundation.NSString ("ConnectWindow_" + connectableProfile.Profile.ProfileName + "_ConnectionStatusLabelId"), new Foundation.NSString ("accessibilityIdentifier"));
        }

        [Export ("IsConnected")]
        public bool IsConnected { get => SafeExportValue (() => connectableProfile!.IsConnected); }

        [Export ("IsDisconnected")]
        public bool IsDisconnected { get => SafeExportValue (() => connectableProfile!.IsDisconnected); }

        [Export("IsTransitioning")]
        public bool IsTransitioning { get => SafeExportValue (() => connectableProfile!.IsTransitioning); }

        /// <summary>
        /// With no model bound, this is false, not true, because SafeExportValue returns
        /// default(bool) without running the lambda. So both transition keys read false then.
        /// </summary>
        [Export("IsNotTransitioning")]
        public bool IsNotTransitioning { get => SafeExportValue (() => !connectableProfile!.IsTransitioning); }

        [Export("ProfileStatusLabel")]
        public string ProfileStatusLabel { get => SafeConvertState (UIConverter.ConnectionStateToProfileStatusTextConverter.Convert); }

        /// <summary>
        /// The button is enabled only when the state converter allows it and the profile is
        /// actionable. With no model, SafeConvertState gives false, and &amp;&amp; skips the
        /// dereference on the right.
        /// </summary>
        [Export("ConnectButtonEnabled")]
        public bool ConnectButtonEnabled { get => SafeConvertState (UIConverter.ConnectionStateToIsButtonEnabled.Convert) && connectableProfile!.IsCurrentProfileActionable; }

        [Export("ConnectButtonTitle")]
        public string ConnectButtonTitle { get => SafeConvertState (UIConverter.ConnectionStateToButtonTextConverter.Convert); }

        [Export("ProfileName")]
        public string ProfileName { get => SafeExportValue (() => connectableProfile!.Profile.ProfileName); }


        #region Constructors

        public ConnectableProfileItemController (IntPtr handle) : base (handle)
        {
        }


        /// <summary>
        /// Returns default(T) when no model is bound, and otherwise passes the model's State to the
        /// converter.
        /// </summary>
        T? SafeConvertState<T> (Func<VELLAREN.Core.DataModels.ConnectionState, T> converter)
        {
            if (connectableProfile == null)
                return default (T);

            return converter (connectableProfile.State);
        }

        /// <summary>
        /// Takes a getter delegate so that the model is read only after the null check passes.
        /// </summary>
        T? SafeExportValue<T> (Func<T?> getter)
        {
            if (connectableProfile == null)
                return default (T);

            return getter ();
        }

        void WillChangeAllKeys ()
        {
            foreach (var key in BindableKeys) {
                WillChangeValue (key);
            }
        }

        void DidChangeAllKeys ()
        {
            foreach (var key in BindableKeys) {
                DidChangeValue (key);
            }
        }
        #endregion

        [Outlet]
        NSButton connectButton { get; set; }

        [Action ("connectButtonClicked:")]
        void ConnectButtonClicked (Foundation.NSObject sender)
        {
            // A model must already be bound through BindModel, because connectableProfile is
            // dereferenced without a null check.
            connectableProfile!.HandleButtonClickedAsync ();
        }

        [Outlet]
        NSTextField connectionStatus { get; set; }
    }
}
