/*
 * Fills in the About window and opens the legal pages its buttons point to. The texts are set in
 * ViewDidAppear from localized strings, so they are set again each time the window appears. The
 * storyboard connects the outlets, and each click action logs the click and hands a link to the
 * default browser.
 */
using System;
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;
using AppKit;
using Foundation;

namespace VELLAREN.OSX.ViewControllers
{
    /// <summary>
    /// Register exposes the class to the Objective-C runtime under this name so the storyboard can
    /// create it, and the IntPtr constructor wraps the native object.
    /// </summary>
    [Register ("AboutViewController")]
    public class AboutViewController : NSViewController
    {
        public AboutViewController (IntPtr handle) : base (handle)
        {
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // Both format strings take the app name as their only argument, so the window title
            // and the terms text follow Strings.AppName.
            View.Window.Title = string.Format(Strings.AboutApp_FORMAT, Strings.AppName);
            AppNameLabel.StringValue = Strings.AppName;
            // The label shows the localized word for version, one space, then the value from
            // VersionUtils.GetAppVersion.
            AppVersionLabel.StringValue = $"{Strings.Version} {VersionUtils.GetAppVersion()}";
            TermsLabel.StringValue = string.Format(Strings.TermsAndConditionsMessage_FORMAT, Strings.AppName);
            AWSCustomerAgreementButton.Title = Strings.AWSCustomerAgreement;
            AWSServiceTermsButton.Title = Strings.AWSServiceTerms;
            AWSPrivacyNoticeButton.Title = Strings.AWSPrivacyNotice;
            ThirdPartyNoticesButton.Title = Strings.ThirdPartyNotices;
        }

        /// <summary>
        /// The storyboard sets the outlet properties when the view loads; they are null before
        /// then.
        /// </summary>
        [Outlet]
        private NSTextField AppNameLabel { get; set; }

        [Outlet]
        private NSTextField AppVersionLabel { get; set; }

        [Outlet]
        private NSButton AWSCustomerAgreementButton { get; set; }

        [Outlet]
        private NSButton AWSPrivacyNoticeButton { get; set; }

        [Outlet]
        private NSButton AWSServiceTermsButton { get; set; }

        [Outlet]
        private NSTextField TermsLabel { get; set; }

        [Outlet]
        private NSButton ThirdPartyNoticesButton { get; set; }

        [Action("OnClickAWSCustomerAgreement:")]
        private void OnClickAWSCustomerAgreement(NSObject sender)
        {
            Log.Debug("Contoso Customer Agreement link clicked");
            // UseShellExecute makes the system open the link in the default browser instead of
            // trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://legal.example/agreement/") { UseShellExecute = true });
        }

        [Action("OnClickAWSPrivacyNotice:")]
        private void OnClickAWSPrivacyNotice(NSObject sender)
        {
            Log.Debug("Contoso Privacy Notice link clicked");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://legal.example/privacy/") { UseShellExecute = true });
        }

        [Action("OnClickAWSServiceTerms:")]
        private void OnClickAWSServiceTerms(NSObject sender)
        {
            Log.Debug("Contoso Service Terms link clicked");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://legal.example/service-terms/") { UseShellExecute = true });
        }

        /// <summary>
        /// Disposes each native outlet wrapper and clears its property; the null checks make a
        /// second call harmless.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (AppNameLabel != null)
            {
                AppNameLabel.Dispose();
                AppNameLabel = null;
            }

            if (AppVersionLabel != null)
            {
                AppVersionLabel.Dispose();
                AppVersionLabel = null;
            }

            if (TermsLabel != null)
            {
                TermsLabel.Dispose();
                TermsLabel = null;
            }

            if (AWSCustomerAgreementButton != null)
            {
                AWSCustomerAgreementButton.Dispose();
                AWSCustomerAgreementButton = null;
            }

            if (AWSServiceTermsButton != null)
            {
                AWSServiceTermsButton.Dispose();
                AWSServiceTermsButton = null;
            }

            if (AWSPrivacyNoticeButton != null)
            {
                AWSPrivacyNoticeButton.Dispose();
                AWSPrivacyNoticeButton = null;
            }

            if (ThirdPartyNoticesButton != null)
            {
                ThirdPartyNoticesButton.Dispose();
                ThirdPartyNoticesButton = null;
            }
        }
    }
}
