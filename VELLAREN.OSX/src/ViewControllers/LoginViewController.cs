/*
 * Shows a login window that asks for a user name, a password and, optionally, an MFA code, and
 * hands the result back through a TaskCompletionSource. The caller sets ErrorMessage,
 * ChallengeText, ChallengeEcho and UsingMFA before the view loads. ViewDidLoad reads them once to
 * choose the message, remove the challenge area and pick which MFA field is visible. OK completes
 * the task with Credentials only when every required field is non-blank, while Cancel or closing
 * the window cancels it. Localized labels and the window delegate are set once the view appears.
 */
using System;

using AppKit;
using System.Threading.Tasks;
using VELLAREN.Core.DataModels;
using Foundation;
using VELLAREN.Core.Logging;
using VELLAREN.Core;

namespace VELLAREN.OSX.ViewControllers
{
    [Register("LoginViewController")]
    public class LoginViewController : NSViewController, INSWindowDelegate
    {
        public LoginViewController (IntPtr handle) : base (handle)
        {
        }

        /// <summary>
        /// The caller awaits this task. OkButtonClicked sets its result, and CancelButtonClicked or
        /// WindowShouldClose cancel it. It must be assigned before the user can act, because those
        /// handlers use it without a null check.
        /// </summary>
        public TaskCompletionSource<Credentials> TaskCompletionSource;
        public string ErrorMessage;
        public string ChallengeText;
        /// <summary>
        /// When this equals "1", the MFA code is typed into the plain-text field and the masked
        /// field is hidden. Any other value, null included, uses the masked field.
        /// </summary>
        public string ChallengeEcho;
        public bool UsingMFA;

        [Outlet]
        private NSButton CancelButton { get; set; }

        [Outlet]
        private NSTextFieldCell ChallengeTextField { get; set; }

        [Outlet]
        private NSView ChallengeView { get; set; }

        [Outlet]
        private NSTextField MessageField { get; set; }

        [Outlet]
        private NSTextField MFAInputField { get; set; }

        [Outlet]
        private NSTextField MFAInputFieldPlainText { get; set; }

        [Outlet]
        private NSButtonCell OkayButton { get; set; }

        [Outlet]
        private NSSecureTextField PasswordField { get; set; }

        [Outlet]
        private NSTextField PasswordLabel { get; set; }

        [Outlet]
        private NSTextField UsernameField { get; set; }

        [Outlet]
        private NSTextField UsernameLabel { get; set; }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // An error that is blank or only whitespace falls back to the default prompt, and a
            // real error is shown in red.
            if(String.IsNullOrWhiteSpace(ErrorMessage))
            {
                MessageField.StringValue = Strings.LoginMessage;
            } else
            {
                MessageField.TextColor = NSColor.Red;
                MessageField.StringValue = ErrorMessage;
            }

            // Remove MFA related fields when not in use
            if(!UsingMFA)
            {
                // The challenge area is removed rather than hidden, so it no longer takes part in
                // layout and the size fitted in ViewWillAppear leaves it out.
                ChallengeView.RemoveFromSuperview();
            }

            ChallengeTextField.StringValue = ChallengeText ?? Strings.MfaCode;
            // Set the challenge text to echo (show the user their input) if necessary
            Log.Debug($"Challenge echo received in login view: { ChallengeEcho}");
            if (ChallengeEcho == "1")
            {
                MFAInputField.Hidden = true;
            } else
            {
                MFAInputFieldPlainText.Hidden = true;
            }
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            // Sizes the content to what the remaining controls need, after ViewDidLoad may have
            // removed the challenge area.
            PreferredContentSize = View.FittingSize;
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            View.Window.Title = Strings.UserNameAndPassword;

            UsernameLabel.StringValue = Strings.UserName;
            PasswordLabel.StringValue = Strings.Password;

            OkayButton.Title = Strings.OK;
            CancelButton.Title = Strings.Cancel;

            // Routes windowShouldClose: to this controller, so closing from the title bar cancels
            // the pending login.
            View.Window.Delegate = this;
        }

        public bool ValidateString(string inputString)
        {
            return !String.IsNullOrWhiteSpace(inputString);
        }

        [Export("windowShouldClose:")]
        public bool WindowShouldClose (Foundation.NSObject sender)
        {
            TaskCompletionSource.SetCanceled();
            Log.Debug ("ShouldClose()");

            return true;
        }

        [Action("CancelButtonClicked:")]
        private void CancelButtonClicked(NSObject sender)
        {
            Log.Debug("Login cancel button clicked.");
            TaskCompletionSource.SetCanceled();
            View.Window.Close();
        }

        [Action("OkButtonClicked:")]
        private void OkButtonClicked(NSObject sender)
        {
            Log.Debug("Login ok button clicked.");

            // Reads whichever MFA field ViewDidLoad left visible, following the same ChallengeEcho
            // test.
            var mfaCode = MFAInputField.StringValue;
            if (ChallengeEcho == "1")
            {
                mfaCode = MFAInputFieldPlainText.StringValue;
            }

            var usernameValid = ValidateString(UsernameField.StringValue);
            var passwordValid = ValidateString(PasswordField.StringValue);
            // Without MFA the code never blocks submission. For example, with UsingMFA false and
            // an empty field, the check still passes and the Credentials carry an empty code.
            var mfaValid = !UsingMFA || ValidateString(mfaCode);

            if (usernameValid && passwordValid && mfaValid)
            {
                TaskCompletionSource.SetResult(new Credentials(UsernameField.StringValue, PasswordField.StringValue, mfaCode));
                View.Window.Close();
            } else
            {
                // Invalid input leaves the task pending and the window open, so the user can
                // correct the fields and press OK again.
                MessageField.StringValue = Strings.MissingInputFields;
                MessageField.TextColor = NSColor.Red;
            }
        }

        /// <summary>
        /// Disposes each bound outlet and clears it. The null checks let this run again without
        /// disposing anything twice.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (CancelButton != null)
            {
                CancelButton.Dispose();
                CancelButton = null;
            }

            if (ChallengeTextField != null)
            {
                ChallengeTextField.Dispose();
                ChallengeTextField = null;
            }

            if (ChallengeView != null)
            {
                ChallengeView.Dispose();
                ChallengeView = null;
            }

            if (MessageField != null)
            {
                MessageField.Dispose();
                MessageField = null;
            }

            if (MFAInputField != null)
            {
                MFAInputField.Dispose();
                MFAInputField = null;
            }

            if (MFAInputFieldPlainText != null)
            {
                MFAInputFieldPlainText.Dispose();
                MFAInputFieldPlainText = null;
            }

            if (OkayButton != null)
            {
                OkayButton.Dispose();
                OkayButton = null;
            }

            if (PasswordField != null)
            {
                PasswordField.Dispose();
                PasswordField = null;
            }

            if (PasswordLabel != null)
            {
                PasswordLabel.Dispose();
                PasswordLabel = null;
            }

            if (UsernameField != null)
            {
                UsernameField.Dispose();
                UsernameField = null;
            }

            if (UsernameLabel != null)
            {
                UsernameLabel.Dispose();
                UsernameLabel = null;
            }
        }
    }
}
