/*
 * Shows a caller-supplied message in a read-only text view, in a window titled with the app name,
 * with an OK button that closes the window. The caller must assign BannerMessage before the view
 * appears. ViewDidAppear copies it into the text view only at that point, so later assignments are
 * not shown.
 */
using System;

using AppKit;
using Foundation;

namespace VELLAREN.OSX.ViewControllers
{
    [Register ("BannerMessageAlertViewController")]
    public class BannerMessageAlertViewController : NSViewController, INSWindowDelegate
    {
        /// <summary>
        /// The empty default means the text view shows blank text if no message was assigned.
        /// </summary>
        public string BannerMessage = "";

        #region Constructors

        // Called when created from unmanaged code
        public BannerMessageAlertViewController (IntPtr handle) : base (handle)
        {
        }
        #endregion

        [Outlet]
        NSTextView BannerTextView { get; set; }

        [Outlet]
        NSButton OkButton { get; set; }


        public override void ViewDidLoad ()
        {
            base.ViewDidLoad ();
        }

        public override void ViewWillAppear ()
        {
            base.ViewWillAppear ();
        }

        [Action ("OkButtonClicked:")]
        void OkButtonClicked (Foundation.NSObject sender)
        {
            View.Window.Close ();
        }


        public override void ViewDidAppear ()
        {
            base.ViewDidAppear ();

            View.Window.Title = Core.Strings.AppName;
            OkButton.Title = Core.Strings.OK;

            // This is reapplied on each appearance, so the user cannot edit the displayed message.
            BannerTextView.Editable = false;
            BannerTextView.Value = BannerMessage;
        }

        /// <summary>
        /// Disposes and nulls each outlet that is still set.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (BannerTextView != null) {
                BannerTextView.Dispose ();
                BannerTextView = null;
            }
            if (OkButton != null) {
                OkButton.Dispose ();
                OkButton = null;
            }
        }
    }
}
