/*
 * Acts as the macOS application delegate. The constructor checks that the app data folder can be
 * written and read, resolves shared services from the Autofac container into fields, and wires
 * menu-item enabling and tray icon clicks to them. DidFinishLaunching then runs the startup
 * sequence: crash check, preferences load, metrics table setup, metrics agent, tray menu, menu
 * localization, profile schema check, launch analytic, update checks and disk usage reporting.
 * Failures reported by the preferences and profile managers arrive through events and end as modal
 * alerts. On quit, termination is deferred until a background task has disconnected every
 * connection and shut down the metrics agent.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AppKit;
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Models;
using VELLAREN.Core.Preferences;
using VELLAREN.Core.Utils;
using VELLAREN.OSX.DI;
using VELLAREN.OSX.NSConstants;
using VELLAREN.OSX.ViewControllers;
using VELLAREN.OSX.ViewControllers.Model;
using Autofac;
using Foundation;

namespace VELLAREN.OSX;

/// <summary>
/// The Register attribute exposes this class to the Objective-C runtime under the name AppDelegate,
/// the name that interface files and the outlet connections below use to refer to it.
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : NSApplicationDelegate
{
    /// <summary>
    /// The readonly services are resolved once in the constructor and reused by the event handlers
    /// and lifecycle overrides for the life of the app.
    /// </summary>
    readonly MetricsAgent metricsAgent;
    readonly IConnectionCoordinator connectionCoordinator;
    readonly IConnectionProfileManager profileManager;
    readonly IMetricsClient metricsClient;
    // Handles displaying the list of profiles (Manage Profiles Window)
    private NSWindowController ManageProfilesWindowController;
    readonly CrashManager crashManager;
    readonly IUpdater updater;
    readonly ConnectableProfilesBag connectableProfilesBag;
    /// <summary>
    /// Owns the menu bar icon; the constructor hooks its OnClick to BringUpTheApp, and
    /// DidFinishLaunching refreshes its menu.
    /// </summary>
    readonly TrayIconController trayIconController;
    /// <summary>
    /// Unlike the fields above, these two are not readonly and are resolved in DidFinishLaunching,
    /// so they stay null until launch finishes; HandlePreferencesManagerExceptions relies on
    /// preferencesManager already being set when it runs.
    /// </summary>
    private IPreferencesManager preferencesManager;
    private DiskUsageReporter diskUsageReporter;

    /// <summary>
    /// Runs before DidFinishLaunching. Readonly fields can only be assigned in a constructor, which
    /// is why most services are resolved here while preferencesManager and diskUsageReporter wait
    /// for launch.
    /// </summary>
    public AppDelegate()
    {
        Log.Debug($"Auto culture: {System.Globalization.CultureInfo.CurrentCulture} Auto UI culture: {System.Globalization.CultureInfo.CurrentUICulture}");

        // Check if the app folder can be written to and read from
        // If either the read or the write was unsuccessful we display an error and exit
        var appDataDirectory = OsxAppContainer.VellarenAppDataFolderPath;
        if (!CanReadAndWriteAppDataDirectory(appDataDirectory))
        {
            // The format string takes the folder path as its argument, so the alert names the
            // folder that failed the probe.
            var errorMessage = string.Format(Strings.AppDataFolderReadWriteError_FORMAT, appDataDirectory);
            var alert = new NSAlert
            {
                MessageText = errorMessage
            };
            alert.AddButton(Strings.OK);
            alert.RunModal();

            QuitApp();
        }

        // The scope is used only to resolve. The objects are kept in fields after the scope is
        // disposed, which relies on them being registered with a lifetime longer than this scope,
        // because Autofac disposes the IDisposable instances a scope itself creates.
        using (var scope = OsxAppContainer.Container.BeginLifetimeScope())
        {
            metricsAgent = scope.Resolve<MetricsAgent>();
            connectionCoordinator = scope.Resolve<IConnectionCoordinator>();
            profileManager = scope.Resolve<IConnectionProfileManager>();
            metricsClient = scope.Resolve<IMetricsClient>();
            crashManager = scope.Resolve<CrashManager>();
            // Subscribed here, before DidFinishLaunching calls CheckMetadataSchemaVersion, so a
            // schema problem found at launch already has a handler that shows the warning.
            profileManager.UnsupportedMetadataSchemaVersionDetected += ShowUnsupportedFeaturePresentWarning;

            updater = scope.Resolve<IUpdater>();
            connectableProfilesBag = scope.Resolve<ConnectableProfilesBag>();
            trayIconController = scope.Resolve<TrayIconController>();
        }

        // Update enabled/disabled state of menu items when they need to be changed
        connectableProfilesBag.PropertyChanged += (s, e) =>
        {
            // The handler ignores which property changed and re-reads both flags on every
            // notification; for example, a change to AllowConnectionDetails alone still rewrites
            // the Manage Profiles item's state.
            ManageProfileMenuItem.Enabled = connectableProfilesBag.AllowProfilesManagement;
            ConnectionShowDetailsMenuItem.Enabled = connectableProfilesBag.AllowConnectionDetails;
        };

        // Tap on the menu bar icon to show app window
        trayIconController.OnClick += (object sender, EventArgs e) =>
        {
            BringUpTheApp();
        };
    }

    /// <summary>
    /// These steps run in order on the main thread. The crash prompt and any log upload block with
    /// modal alerts before any service starts, and preferences are loaded before the metrics agent
    /// starts.
    /// </summary>
    public override void DidFinishLaunching(NSNotification notification)
    {
        // When a crash was recorded, the user is asked whether to send logs, and the crash flag is
        // reset whichever answer is given. Otherwise a no-crash metric is recorded.
        if (crashManager.ApplicationCrashDetected())
        {
            if (this.PromptUserToSendLogs(Strings.ApplicationCrashDetectedMessage))
            {
                Log.Debug($"Send crash logs to vpn client team");
                SendCrashLogs();
            }
            else
            {
                Log.Debug($"Do not send crash logs to vpn client team");
            }

            crashManager.ResetCrashOccurredValue();
        }
        else
        {
            crashManager.RecordNoCrashMetric();
        }

        using (var scope = OsxAppContainer.Container.BeginLifetimeScope())
        {
            // Resolved after the crash handling above, unlike the services resolved in the
            // constructor.
            preferencesManager = scope.Resolve<IPreferencesManager>();
            diskUsageReporter = scope.Resolve<DiskUsageReporter>();
        }
        // The handler is attached before the load call so failures raised while loading the store
        // or checking its schema version reach HandlePreferencesManagerExceptions and show an
        // alert.
        preferencesManager.FileIOExceptionOrUnsupportedPrefSchemaVersionDetected += HandlePreferencesManagerExceptions;
        preferencesManager.LoadPreferencesStoreAndCheckPreferencesSchemaVersion();

        // With AutoEnablesItems on, AppKit would recompute each item's Enabled state through menu
        // validation and override the values the PropertyChanged handler sets; turning it off lets
        // those manual flags stick.
        ManageProfileMenuItem.Menu.AutoEnablesItems = false;

        // Creates the tables in the database file reported by the metrics client, ahead of
        // starting the metrics agent and recording the launch analytic below.
        DatabaseUtils.InitializeTables(metricsClient.DatabaseFilePath);

        metricsAgent.Start();

        trayIconController.RefreshMenu();

        // Runs once the menu outlets are connected and replaces the designer titles with localized
        // text from Strings.
        LocalizeSystemMenuItems();

        // A schema problem found here raises UnsupportedMetadataSchemaVersionDetected, which the
        // constructor routed to ShowUnsupportedFeaturePresentWarning.
        profileManager.CheckMetadataSchemaVersion();

        metricsClient.RecordAnalytic("CLICK_LAUNCH_DESKTOP_APP", 1, "", "");
        updater.StartUpdateChecks();

        diskUsageReporter.Start();
    }

    /// <summary>
    /// Uploads through crashManager.SendLogs, which returns a success flag and the logs file name.
    /// On success the alert shows that name; on failure it shows a fixed message. Both alerts are
    /// modal and block until dismissed.
    /// </summary>
    private void SendCrashLogs()
    {
        var (commandSuccess, crashLogsFileName) = crashManager.SendLogs();
        if (commandSuccess)
        {
            Log.Debug($"Send crash logs to vpn client team succeeded");
            var logUploadSuccessMsgAlert = new NSAlert
            {
                MessageText =
                    string.Format(Strings.ApplicationCrashLogsSentSuccess_FORMAT, crashLogsFileName)
            };
            logUploadSuccessMsgAlert.AddButton(Strings.OK);
            logUploadSuccessMsgAlert.RunModal();
        }
        else
        {
            Log.Debug($"Send crash logs to vpn client team failed");
            var logUploadFailureMsgAlert = new NSAlert
            {
                MessageText =
                    Strings.ApplicationCrashLogsUploadFailure
            };
            logUploadFailureMsgAlert.AddButton(Strings.OK);
            logUploadFailureMsgAlert.RunModal();
        }
    }

    /// <summary>
    /// Checks access by performing the real operations rather than inspecting permissions. Any
    /// exception from the write, read or delete, such as a missing folder or denied access, is
    /// logged and yields false. An existing test file is overwritten by WriteAllText.
    /// </summary>
    private bool CanReadAndWriteAppDataDirectory(string folderPath)
    {
        try
        {
            // Try writing and reading permissions to the app folder
            string testFilePath = Path.Combine(folderPath, "test-access.txt");
            File.WriteAllText(testFilePath, "test");
            File.ReadAllText(testFilePath);
            File.Delete(testFilePath);
            Log.Debug($"Can successfully read and write app data folder.");
            return true;
        }
        catch (Exception e)
        {
            Log.Error("Cannot read and write the application data folder.", e);
            return false;
        }
    }

    // The below function returns true if the user clicks "Yes" and
    // returns false if the user clicks "No"
    public bool PromptUserToSendLogs(string alertText)
    {
        // Yes is added first and No second, so Yes maps to the first-button return value checked
        // below. Any other result, including the No button, gives false.
        var alert = new NSAlert()
        {
            AlertStyle = NSAlertStyle.Informational,
            MessageText = Strings.ApplicationCrashDetected,
            InformativeText = alertText
        };

        // The accessibility identifiers on the alert window and on the No button give UI
        // automation stable handles to find this alert.
        alert.Window.AccessibilityIdentifier = "ConnectWindow_CrashDetectedAlert_Id";
        alert.AddButton(Strings.Yes);
        alert.AddButton(Strings.No);

        // Buttons are indexed in the order they were added, so index 1 is No; its identifier is
        // set through key-value coding with the accessibilityIdentifier key.
        alert.Buttons[1].SetValueForKey(new NSString("ConnectWindow_CrashDetectedAlert_NoBt_Id"), new NSString("accessibilityIdentifier"));

        nint result = alert.RunModal();
        // First button is 1000, and each successive button fires the next number up
        if (result == NSAlertConstants.NSFirstButtonReturn)
        {
            Log.Debug($"Send diagnostic logs to vpn client team clicked");
            return true;
        }
        else
        {
            Log.Debug($"Dont send logs clicked");
            return false;
        }
    }

    /// <summary>
    /// Dispatches on the type of the exception carried by the event. An unsupported schema version
    /// or a save failure shows an alert. A load failure shows an alert and then resets the store.
    /// An exception of any other type gets no handling here.
    /// </summary>
    private void HandlePreferencesManagerExceptions(object sender, ExceptionEventArgs args)
    {
        // Handle Unsupported Preferences Schema Version exception
        if (args.EventException is UnsupportedPreferencesSchemaVersionException)
        {
            ShowAlert(Strings.UnsupportedFeaturePresentWarning);
        }
        // Handle Save Preferences to local preferences file exception
        else if (args.EventException is SavePreferencesToFileException)
        {
            SavePreferencesToFileException saveEx = (SavePreferencesToFileException)args.EventException;
            ShowSavePreferencesToFileExceptionError(saveEx);
        }
        // Handle Load Preferences from local preferences file exception
        else if (args.EventException is LoadPreferencesFromFileException)
        {
            LoadPreferencesFromFileException loadEx = (LoadPreferencesFromFileException)args.EventException;
            Log.Error($"Exception occurred when loading metrics state from local preferences file. Show error message to user. {loadEx.Message}");
            var errorMessage = Strings.MetricsLoadingFromPreferencesFileErrorMessage;
            ShowAlert(errorMessage);
            try
            {
                // The reset can itself raise a save failure; catching it here shows the save-error
                // alert instead of letting the exception escape the event handler.
                preferencesManager.ResetPreferencesStore();
            }
            catch (SavePreferencesToFileException e)
            {
                ShowSavePreferencesToFileExceptionError(e);
            }
        }
    }

    private void ShowSavePreferencesToFileExceptionError(SavePreferencesToFileException e)
    {
        Log.Error($"Exception occurred when saving metrics state to local preferences file. Show error message to user. {e.Message}");
        // The message is formatted with the file path taken from the exception, so the user sees
        // which file could not be written.
        var errorMessage = string.Format(Strings.MetricsSavingToPreferencesFileErrorMessage, e.FilePath);
        ShowAlert(errorMessage);
    }

    private void ShowAlert(string message)
    {
        var alert = new NSAlert
        {
            MessageText = message
        };
        alert.AddButton(Strings.OK);
        alert.RunModal();
    }

    /// <summary>
    /// Handles the profile manager's unsupported-metadata event. Unlike ShowAlert, the using block
    /// disposes the alert once it is dismissed.
    /// </summary>
    private void ShowUnsupportedFeaturePresentWarning(object sender, EventArgs eventArgs)
    {
        using (var alert = new NSAlert())
        {
            alert.MessageText = Strings.UnsupportedFeaturePresentWarning;
            alert.AddButton(Strings.OK);
            alert.RunModal();
        }
    }

    /// <summary>
    /// Shared by the tray icon click and ApplicationShouldHandleReopen. The app is activated even
    /// when another app is frontmost, and then the window from GetCorrectWindow is made key and
    /// ordered front.
    /// </summary>
    private void BringUpTheApp()
    {
        var window = GetCorrectWindow();
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        window.MakeKeyAndOrderFront(this);
    }

    /// <summary>
    /// Overwrites each outlet's title with its localized string. The About, Hide and Quit titles
    /// pass Strings.AppName through a format string. None of the outlets is null-checked, so each
    /// one used here must be connected in the interface file.
    /// </summary>
    private void LocalizeSystemMenuItems()
    {
        AppMenuItem.Submenu.Title = Strings.AppName;
        AppAboutMenuItem.Title = String.Format(Strings.AboutApp_FORMAT, Strings.AppName);
        AppPreferencesMenuItem.Title = Strings.Preferences;
        AppHideMenuItem.Title = String.Format(Strings.HideApp_FORMAT, Strings.AppName);
        AppHideOthersMenuItem.Title = Strings.HideOthers;
        AppShowAllMenuitem.Title = Strings.ShowAll;
        AppQuitMenuItem.Title = string.Format(Strings.QuitApp_FORMAT, Strings.AppName);
        BringAllToFrontMenuItem.Title = Strings.BringAllToFront;
        ConnectionMenuItem.Submenu.Title = Strings.ConnectionMenuName;
        ConnectionShowDetailsMenuItem.Title = Strings.ShowDetails;
        CopyMenuItem.Title = Strings.Copy;
        CutMenuItem.Title = Strings.Cut;
        DeleteMenuItem.Title = Strings.Delete;
        EditMenuItem.Submenu.Title = Strings.Edit;
        FileMenuItem.Submenu.Title = Strings.FileMenuName;
        FileManageProfilesMenuItem.Title = Strings.ManageProfiles;
        HelpMenuItem.Submenu.Title = Strings.HelpMenuName;
        HelpReleaseNotesMenuItem.Title = Strings.ReleaseNotes;
        HelpTroubleshootingMenuItem.Title = Strings.Troubleshooting;
        HelpSendDiagnosticLogsMenuItem.Title = Strings.SendDiagnosticLogs;
        MinimizeMenuItem.Title = Strings.Minimize;
        PasteMenuItem.Title = Strings.Paste;
        RedoMenuItem.Title = Strings.Redo;
        SelectAllMenuItem.Title = Strings.SelectAll;
        UndoMenuItem.Title = Strings.Undo;
        WindowMenuItem.Submenu.Title = Strings.Window;
    }

    public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
    {
        // Reopening the running app, for example from the Dock, shows the window the same way a
        // tray icon click does.
        BringUpTheApp();

        // Don't open the default window
        return true;
    }

    /// <summary>
    /// Gets the view controller for the manage profiles window.
    /// </summary>
    private ManageProfilesViewController GetManageProfilesVC()
    {
        // The cast assumes the content view controller is a ManageProfilesViewController; any
        // other type throws InvalidCastException.
        return (ManageProfilesViewController)ManageProfilesWindowController.ContentViewController;
    }

    /// <summary>
    /// Gets the correct window. Doesn't activate / bring app forward
    /// </summary>
    private NSWindow GetCorrectWindow()
    {
        // Treats the first entry of the app's window list as the window to show. The caller
        // handles activation and ordering.
        return NSApplication.SharedApplication.DangerousWindows[0];
    }

    private void QuitApp()
    {
        // Terminate goes through ApplicationShouldTerminate below, so quitting here also starts
        // the disconnect and metrics shutdown.
        NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
    }

    /// <summary>
    /// Returning Later makes AppKit wait for ReplyToApplicationShouldTerminate. The finally block
    /// sends that reply as true whether or not the disconnect or shutdown throws.
    /// </summary>
    public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
    {
       // Running the blocking Wait on a pool thread keeps the main thread free, which also leaves
       // it able to run the InvokeOnMainThread callback.
       Task.Run(() => {
            try
            {
                connectionCoordinator.DisconnectAllAsync().Wait();
                // Runs only if DisconnectAllAsync completed without throwing; if the wait throws,
                // the shutdown is skipped and the finally block still replies.
                metricsAgent.Shutdown();
            }
            finally
            {
                // UI updates must happen on the main thread, so explicitly invoke reply to terminate from the main thread
                NSApplication.SharedApplication.InvokeOnMainThread(() => {
                    NSApplication.SharedApplication.ReplyToApplicationShouldTerminate(true);
                });
            }
        });

        return NSApplicationTerminateReply.Later;
    }

    /// <summary>
    /// Outlet properties are assigned when the interface file loads, and each property name must
    /// match an outlet connection there.
    /// </summary>
    [Outlet]
    private NSMenuItem AppAboutMenuItem { get; set; }

    [Outlet]
    private NSMenuItem AppHideMenuItem { get; set; }

    [Outlet]
    private NSMenuItem AppHideOthersMenuItem { get; set; }

    [Outlet]
    private NSMenuItem AppMenuItem { get; set; }

    [Outlet]
    private NSMenuItem AppPreferencesMenuItem { get; set; }

    [Outlet]
    private NSMenuItem AppQuitMenuItem { get; set; }

    [Outlet]
    private NSMenuItem AppShowAllMenuitem { get; set; }

    [Outlet]
    private NSMenuItem BringAllToFrontMenuItem { get; set; }

    [Outlet]
    private NSMenuItem ConnectionMenuItem { get; set; }

    [Outlet]
    private NSMenuItem ConnectionShowDetailsMenuItem { get; set; }

    [Outlet]
    private NSMenuItem CopyMenuItem { get; set; }

    [Outlet]
    private NSMenuItem CutMenuItem { get; set; }

    [Outlet]
    private NSMenuItem DeleteMenuItem { get; set; }

    [Outlet]
    private NSMenuItem EditMenuItem { get; set; }

    [Outlet]
    private NSMenuItem FileManageProfilesMenuItem { get; set; }

    [Outlet]
    private NSMenuItem FileMenuItem { get; set; }

    [Outlet]
    private NSMenuItem HelpMenuItem { get; set; }

    [Outlet]
    private NSMenuItem HelpReleaseNotesMenuItem { get; set; }

    [Outlet]
    private NSMenuItem HelpSendDiagnosticLogsMenuItem { get; set; }

    [Outlet]
    private NSMenuItem HelpTroubleshootingMenuItem { get; set; }

    [Outlet]
    private NSMenuItem ManageProfileMenuItem { get; set; }

    [Outlet]
    private NSMenuItem MinimizeMenuItem { get; set; }

    [Outlet]
    private NSMenuItem PasteMenuItem { get; set; }

    [Outlet]
    private NSMenuItem RedoMenuItem { get; set; }

    [Outlet]
    private NSMenuItem SelectAllMenuItem { get; set; }

    [Outlet]
    private NSMenuItem UndoMenuItem { get; set; }

    [Outlet]
    private NSMenuItem WindowMenuItem { get; set; }

    /// <summary>
    /// Disposes each connected menu item outlet and clears its property, skipping any that is null.
    /// </summary>
    private void ReleaseDesignerOutlets()
    {
        if (AppAboutMenuItem != null)
        {
            AppAboutMenuItem.Dispose();
            AppAboutMenuItem = null;
        }

        if (AppHideMenuItem != null)
        {
            AppHideMenuItem.Dispose();
            AppHideMenuItem = null;
        }

        if (AppHideOthersMenuItem != null)
        {
            AppHideOthersMenuItem.Dispose();
            AppHideOthersMenuItem = null;
        }

        if (AppMenuItem != null)
        {
            AppMenuItem.Dispose();
            AppMenuItem = null;
        }

        if (AppPreferencesMenuItem != null)
        {
            AppPreferencesMenuItem.Dispose();
            AppPreferencesMenuItem = null;
        }

        if (AppQuitMenuItem != null)
        {
            AppQuitMenuItem.Dispose();
            AppQuitMenuItem = null;
        }

        if (AppShowAllMenuitem != null)
        {
            AppShowAllMenuitem.Dispose();
            AppShowAllMenuitem = null;
        }

        if (BringAllToFrontMenuItem != null)
        {
            BringAllToFrontMenuItem.Dispose();
            BringAllToFrontMenuItem = null;
        }

        if (ConnectionMenuItem != null)
        {
            ConnectionMenuItem.Dispose();
            ConnectionMenuItem = null;
        }

        if (ConnectionShowDetailsMenuItem != null)
        {
            ConnectionShowDetailsMenuItem.Dispose();
            ConnectionShowDetailsMenuItem = null;
        }

        if (CopyMenuItem != null)
        {
            CopyMenuItem.Dispose();
            CopyMenuItem = null;
        }

        if (CutMenuItem != null)
        {
            CutMenuItem.Dispose();
            CutMenuItem = null;
        }

        if (DeleteMenuItem != null)
        {
            DeleteMenuItem.Dispose();
            DeleteMenuItem = null;
        }

        if (EditMenuItem != null)
        {
            EditMenuItem.Dispose();
            EditMenuItem = null;
        }

        if (FileManageProfilesMenuItem != null)
        {
            FileManageProfilesMenuItem.Dispose();
            FileManageProfilesMenuItem = null;
        }

        if (FileMenuItem != null)
        {
            FileMenuItem.Dispose();
            FileMenuItem = null;
        }

        if (HelpMenuItem != null)
        {
            HelpMenuItem.Dispose();
            HelpMenuItem = null;
        }

        if (HelpReleaseNotesMenuItem != null)
        {
            HelpReleaseNotesMenuItem.Dispose();
            HelpReleaseNotesMenuItem = null;
        }

        if (HelpSendDiagnosticLogsMenuItem != null)
        {
            HelpSendDiagnosticLogsMenuItem.Dispose();
            HelpSendDiagnosticLogsMenuItem = null;
        }

        if (HelpTroubleshootingMenuItem != null)
        {
            HelpTroubleshootingMenuItem.Dispose();
            HelpTroubleshootingMenuItem = null;
        }

        if (ManageProfileMenuItem != null)
        {
            ManageProfileMenuItem.Dispose();
            ManageProfileMenuItem = null;
        }

        if (MinimizeMenuItem != null)
        {
            MinimizeMenuItem.Dispose();
            MinimizeMenuItem = null;
        }

        if (PasteMenuItem != null)
        {
            PasteMenuItem.Dispose();
            PasteMenuItem = null;
        }

        if (RedoMenuItem != null)
        {
            RedoMenuItem.Dispose();
            RedoMenuItem = null;
        }

        if (SelectAllMenuItem != null)
        {
            SelectAllMenuItem.Dispose();
            SelectAllMenuItem = null;
        }

        if (UndoMenuItem != null)
        {
            UndoMenuItem.Dispose();
            UndoMenuItem = null;
        }

        if (WindowMenuItem != null)
        {
            WindowMenuItem.Dispose();
            WindowMenuItem = null;
        }
    }
}
