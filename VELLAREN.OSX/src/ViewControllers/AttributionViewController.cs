/*
 * Displays the bundled third-party license text in a window whose OK button closes it. When the
 * view appears, it sets the localized window and button titles, finds THIRD-PARTY-LICENSES-OSX.txt
 * in the main bundle and reads the whole file into the text view. If the resource is missing, it
 * logs an error and leaves the text view unchanged.
 */
using System;
using AppKit;
using Foundation;
using System.IO;

using VELLAREN.Core.Logging;

namespace VELLAREN.OSX.ViewControllers
{
    [Register ("AttributionViewController")]
    public class AttributionViewController : NSViewController
    {
        #region Constructors

        // Called when created from unmanaged code
        public AttributionViewController (IntPtr handle) : base (handle)
        {
        }
        #endregion

        [Outlet]
        NSTextView AttributionTextView { get; set; }

        [Outlet]
        NSButton OkButton { get; set; }


        [Action ("OkButtonClicked:")]
        void OkButtonClicked (Foundation.NSObject sender)
        {
            View.Window.Close ();
        }


        public override void ViewDidAppear ()
        {
            base.ViewDidAppear ();

            Log.Debug ("Third Party Notices opened");

            View.Window.Title = Core.Strings.ThirdPartyNotices;
            OkButton.Title = Core.Strings.OK;

            // Sizes the text container to the text view's maximum size, so the loaded text is laid
            // out against that size and not the view's current frame.
            AttributionTextView.TextContainer.ContainerSize = AttributionTextView.MaxSize;
            var path = Foundation.NSBundle.MainBundle.PathForResource ("THIRD-PARTY-LICENSES-OSX", "txt");
            // PathForResource gives null when the bundle lacks the resource, and File.Exists
            // covers a path with no file behind it. Either case returns before any read is tried.
            if (path == null || !File.Exists (path)) {
                Log.Error ($"Required bundle resource 'THIRD-PARTY-LICENSES-OSX.txt' not found.");
                return;
            }
            Log.Debug ($"Loading third-party licenses from: {path}");
            // ReadAllText loads the entire file into one string at once.
            AttributionTextView.Value = File.ReadAllText (path);
        }

        /// <summary>
        /// Disposes each outlet that is set and then clears it, so a second call does nothing.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (AttributionTextView != null) {
                AttributionTextView.Dispose ();
                AttributionTextView = null;
            }
            if (OkButton != null) {
                OkButton.Dispose ();
                OkButton = null;
            }
        }
    }
}
