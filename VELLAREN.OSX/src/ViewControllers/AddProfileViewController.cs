/*
 * Drives the Add Profile window. The user enters a display name and an OpenVPN configuration path,
 * either typed or chosen with a file picker, and AddProfileButtonClicked checks both and asks the
 * profile manager to add the profile. Errors appear under the field they concern, through two
 * write-only properties that also update that field's accessibility label and keyboard focus. Each
 * attempt that reaches the profile manager reports its result to the metrics client, and only a
 * success closes the window.
 */
using System;
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;
using VELLAREN.OSX.DI;
using VELLAREN.OSX.Utils;
using Autofac;
using AppKit;
using CoreGraphics;
using Foundation;

namespace VELLAREN.OSX.ViewControllers
{
    [Register("AddProfileViewController")]
    public class AddProfileViewController : NSViewController
    {
        private readonly IConnectionProfileManager profileManager;
        private readonly IMetricsClient metricsClient;

        public AddProfileViewController(IntPtr handle) : base(handle)
        {
            // Both services are resolved once, when the storyboard creates the controller, from a
            // lifetime scope that is disposed right afterwards.
            using (var scope = OsxAppContainer.Container.BeginLifetimeScope())
            {
                profileManager = scope.Resolve<IConnectionProfileManager>();
                metricsClient = scope.Resolve<IMetricsClient>();
            }
        }
       
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            // The error fields start hidden so the form opens with no messages, and the setters
            // below show them when needed.
            DisplayNameErrorField.Hidden = true;
            ConfigPathErrorField.Hidden = true;
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // Titles and labels are set from localized strings each time the window appears.
            View.Window.Title = Strings.AddProfile;
            DisplayNameLabel.StringValue = Strings.DisplayName;
            VpnConfigurationLabel.StringValue = Strings.VPNConfigurationFile;
            AddProfileButton.Title = Strings.AddProfile;
            CancelButton.Title = Strings.Cancel;
        }

        /// <summary>
        /// Write-only. An empty or whitespace value hides the error field. Any other text is shown
        /// under the name field, added to the field's accessibility label so VoiceOver reads it,
        /// and moves keyboard focus to the field.
        /// </summary>
        private string DisplayNameError
        {
            set
            {
                DisplayNameErrorField.StringValue = value;
                DisplayNameErrorField.Hidden = String.IsNullOrWhiteSpace(value);
                AccessibilityHelper.SetAccessibilityLabel(DisplayNameTextField, Strings.DisplayName + " " + value);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    DisplayNameTextField.BecomeFirstResponder();
                }
            }
        }

        /// <summary>
        /// Behaves like DisplayNameError, but for the configuration path field.
        /// </summary>
        private string ConfigPathError
        {
            set
            {
                ConfigPathErrorField.StringValue = value;
                ConfigPathErrorField.Hidden = String.IsNullOrWhiteSpace(value);
                AccessibilityHelper.SetAccessibilityLabel(ConfigPathTextField, Strings.VPNConfigurationFile + " " + value);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    ConfigPathTextField.BecomeFirstResponder();
                }
            }
        }

        /// <summary>
        /// The storyboard connects these outlets, and ReleaseDesignerOutlets disposes and clears
        /// them.
        /// </summary>
        [Outlet]
        private NSButton AddProfileButton { get; set; }

        [Outlet]
        private NSButton CancelButton { get; set; }

        [Outlet]
        private NSTextField ConfigPathErrorField { get; set; }

        [Outlet]
        private NSTextField ConfigPathTextField { get; set; }

        [Outlet]
        private NSTextField DisplayNameErrorField { get; set; }

        [Outlet]
        private NSTextField DisplayNameLabel { get; set; }

        [Outlet]
        private NSTextField DisplayNameTextField { get; set; }

        [Outlet]
        private NSButton ImportFromFileButton { get; set; }

        [Outlet]
        private NSTextField VpnConfigurationLabel { get; set; }


        [Action("AddProfileButtonClicked:")]
        private void AddProfileButtonClicked(NSObject sender)
        {
            // Errors from the last attempt are cleared first, so only the result of this attempt
            // is shown.
            DisplayNameError = "";
            ConfigPathError = "";
            // Clearing through the setters leaves each label as the field name plus a space; these
            // calls set it back to the plain name.
            AccessibilityHelper.SetAccessibilityLabel(DisplayNameTextField, Strings.DisplayName);
            AccessibilityHelper.SetAccessibilityLabel(ConfigPathTextField, Strings.VPNConfigurationFile);
            string profileName = DisplayNameTextField.StringValue;
            string ovpnFilePathStr = ConfigPathTextField.StringValue;
            
            // Checks stop at the first empty field: if both are blank, only the display name error
            // is shown and the path is not checked.
            if (String.IsNullOrWhiteSpace(profileName))
            {
                DisplayNameError = Strings.DisplayNameFieldRequiredMessage;
                return;
            }

            if (String.IsNullOrWhiteSpace(ovpnFilePathStr))
            {
                ConfigPathError = Strings.ConfigFileFieldRequiredMessage;
                return;
            }

            try
            {
                // AddProfile reports each problem with its own exception type, and the catches
                // below map it to the field it concerns and a localized message.
                profileManager.AddProfile(profileName, ovpnFilePathStr);
                // On success, the PROFILE_ADDED analytic and a 0 for the PROFILE_CREATE_ERROR
                // metric are recorded before the window closes.
                metricsClient.RecordAnalytic("PROFILE_ADDED", 1, "", "");
                metricsClient.RecordMetric("PROFILE_CREATE_ERROR", 0);

                View.Window.Close();
            }
            catch (ProfileNameTooLongException ex)
            {
                Log.Error("UI handled exception", ex);
                // The maximum length carried by the exception fills the message's placeholder.
                DisplayNameError = string.Format(Strings.ProfileNameTooLong_FORMAT, ex.MaxProfileNameLen);
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (ProfileNameValidationException ex)
            {
                Log.Error("UI handled exception", ex);
                DisplayNameError = Strings.InvalidProfileName;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (FileDoesNotExistException ex)
            {
                Log.Error("UI handled exception", ex);
                // The message is the flag, a colon, the localized text and the missing path in
                // quotes.
                ConfigPathError = $"{ex.Flag}: {Strings.FileDoesNotExistErrorMessage} \"{ex.FilePath}\"";
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (FileSizeLimitExceededException ex)
            {
                Log.Error("UI handled exception", ex);
                // The message is the localized limit text, the limit, the size text and the actual
                // size, as the exception reports them.
                ConfigPathError = $"{Strings.VPNFileSizeLimitErrorMessage} {ex.FileSizeLimit} {Strings.FileSizeMessage} {ex.FileSize}";
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (BadBackslashUsageException ex)
            {
                Log.Error("UI handled exception", ex);
                // The path comes first, followed by the localized explanation of the backslash
                // problem.
                ConfigPathError = ex.FilePath + " " + Strings.FileBadBackslashUsageMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (MissingAuthException ex)
            {
                Log.Error("UI handled exception", ex);
                ConfigPathError = Strings.MissingAuthMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (MissingCertOrKeyFlagException ex)
            {
                Log.Error("UI handled exception", ex);
                ConfigPathError = Strings.MissingCertOrKeyFlagMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (DisplayNameTakenException ex)
            {
                Log.Error("UI handled exception", ex);
                // A name already in use is reported under the name field, not the path field.
                DisplayNameError = Strings.DisplayNameTakenMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (OvpnFlagNotSupportedException ex)
            {
                Log.Error("UI handled exception", ex);
                // Flag problems are shown under the config path field. This case, like the
                // catch-all, also records the PROFILE_CREATE_ERROR metric as 1.
                ConfigPathError = string.Format(Strings.OvpnFlagNotSupportedMessage, ex.Flag);
                metricsClient.RecordMetric("PROFILE_CREATE_ERROR", 1);
                string info = "Flag: " + ex.Flag + ", " + ex.ToString();
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, info);
            }
            catch (OvpnFlagNotFormattedCorrectlyException ex)
            {
                Log.Error("UI handled exception", ex);
                // The flag that is not formatted correctly goes into both the message and the
                // analytic info string.
                ConfigPathError = string.Format(Strings.OvpnFlagIncorrectFormatMessage, ex.Flag);
                string info = "Flag: " + ex.Flag + ", " + ex.ToString();
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, info);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error("Unauthorized access exception to ovpn config file", ex);
                // The message uses the path the user typed, because it concerns access to that
                // file.
                ConfigPathError = string.Format(Strings.UnauthorizedAccessExceptionFormat, ovpnFilePathStr);
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (System.IO.FileNotFoundException ex)
            {
                Log.Error("Ovpn config file not found", ex);
                // Unlike the case above, the file name here comes from the exception.
                ConfigPathError = string.Format(Strings.FileNotFoundExceptionFormat, ex.FileName);
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (PullFilterEchoException ex)
            {
                Log.Error("Pull filter found with echo in config file", ex);
                ConfigPathError = Strings.PullFilterEchoMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
            catch (Exception ex)
            {
                // Anything not mapped above shows the exception's own message under the path field
                // and records both the metric and the analytic; this general catch must stay last
                // or it would catch the specific types above it.
                Log.Error("Unexpected exception thrown", ex);
                ConfigPathError = ex.Message;
                metricsClient.RecordMetric("PROFILE_CREATE_ERROR", 1);
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, ex.ToString());
            }
        }

        [Action("CancelButtonClicked:")]
        private void CancelButtonClicked(NSObject sender)
        {
            // Closes the window without calling the profile manager.
            View.Window.Close();
        }

        [Action("ImportFromFileButtonClicked:")]
        private void ImportFromFileButtonClicked(NSObject sender)
        {
            // A null result leaves the field unchanged; a chosen file only fills in the path, and
            // Add Profile must still be clicked.
            var path = FilePicker.GetOvpnConfigFile();
            if (path != null)
            {
                ConfigPathTextField.StringValue = path.Path;
            }
        }

        /// <summary>
        /// Disposes each native outlet wrapper and sets it to null; the checks skip outlets that
        /// were already released.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (ConfigPathErrorField != null)
            {
                ConfigPathErrorField.Dispose();
                ConfigPathErrorField = null;
            }

            if (ConfigPathTextField != null)
            {
                ConfigPathTextField.Dispose();
                ConfigPathTextField = null;
            }

            if (DisplayNameErrorField != null)
            {
                DisplayNameErrorField.Dispose();
                DisplayNameErrorField = null;
            }

            if (DisplayNameTextField != null)
            {
                DisplayNameTextField.Dispose();
                DisplayNameTextField = null;
            }

            if (DisplayNameLabel != null)
            {
                DisplayNameLabel.Dispose();
                DisplayNameLabel = null;
            }

            if (VpnConfigurationLabel != null)
            {
                VpnConfigurationLabel.Dispose();
                VpnConfigurationLabel = null;
            }

            if (ImportFromFileButton != null)
            {
                ImportFromFileButton.Dispose();
                ImportFromFileButton = null;
            }

            if (AddProfileButton != null)
            {
                AddProfileButton.Dispose();
                AddProfileButton = null;
            }

            if (CancelButton != null)
            {
                CancelButton.Dispose();
                CancelButton = null;
            }
        }
    }
}
