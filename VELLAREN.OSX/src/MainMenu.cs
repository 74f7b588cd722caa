/*
 * Backs the main menu loaded from the interface file. On construction it checks that the
 * connection profile manager can be resolved from the container; when it cannot, it shows an alert
 * and quits. It also keeps a metrics client for the menu actions. The Release Notes and
 * Troubleshooting actions each record a click analytic and then open a documentation page with the
 * system's default handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using AppKit;
using VELLAREN.Core;
using VELLAREN.Core.DI;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Logging;
using VELLAREN.OSX.DI;
using Autofac;
using Foundation;

namespace VELLAREN.OSX
{
    [Register("MainMenu")]
    public class MainMenu : NSMenu
    {
        private IMetricsClient metricsClient;
        /// <summary>
        /// AppKit calls this handle constructor when it creates the menu from the interface file.
        /// </summary>
        public MainMenu(IntPtr handle) : base(handle)
        {
            using (var scope = OsxAppContainer.Container.BeginLifetimeScope())
            {
                try
                {
                    // Resolved only so that construction failures surface at startup; the instance
                    // is not kept.
                    IConnectionProfileManager profileManager = scope.Resolve<IConnectionProfileManager>();
                }
                catch (Exception ex)
                {
                    string alertMessage = string.Format(Strings.ProfileManagerResolveUnknownErrorMessage, Path.Combine(OsxAppContainer.VellarenAppDataFolderPath, "ConnectionProfiles"));
                    // An UnauthorizedAccessException two levels down the InnerException chain
                    // switches to the access-denied message naming the app data folder. Any other
                    // failure keeps the generic message naming the ConnectionProfiles subfolder.
                    if (ex.InnerException?.InnerException is UnauthorizedAccessException)
                    {
                        Log.Error($"UnauthorizedAccessException while resolving profileManager, stack trace: {ex.StackTrace}");
                        alertMessage = string.Format(Strings.DIResolveUnauthorizedAccessMessage, OsxAppContainer.VellarenAppDataFolderPath);
                    }
                    else
                    {
                        Log.Error($"Unknown exception while resolving profileManager, stack trace: {ex.StackTrace}");
                    }
                    var alert = new NSAlert
                    {
                        MessageText = alertMessage
                    };
                    alert.AddButton(Strings.OK);
                    alert.RunModal();

                    QuitApp();
                }
                metricsClient = scope.Resolve<IMetricsClient>();
            }
        }

        private void QuitApp()
        {
            NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
        }

        /// <summary>
        /// The selector names, with a trailing colon, must match the actions the menu items send;
        /// the sender argument is not used.
        /// </summary>
        [Action("ReleaseNotesClicked:")]
        void ReleaseNotesClicked(NSObject sender)
        {
            Log.Debug($"Release Notes Clicked");
            
            metricsClient.RecordAnalytic("CLICK_MENU_RELEASE_NOTES", 1, "", "");

            // With UseShellExecute set to true, the URL is opened by the system's default handler
            // instead of being started as an executable path.
            Process.Start(new ProcessStartInfo("https://docs.vendor.example/vpn/latest/clientvpn-user/client-vpn-connect-macos.html#client-vpn-connect-macos-release-notes")
            {
                UseShellExecute = true
            });
        }

        [Action("TroubleshootingClicked:")]
        void TroubleshootingClicked(NSObject sender)
        {
            Log.Debug($"Troubleshooting Clicked");

            metricsClient.RecordAnalytic("CLICK_MENU_TROUBLESHOOTING", 1, "", "");

            Process.Start(new ProcessStartInfo("https://docs.vendor.example/vpn/latest/clientvpn-user/macos-troubleshooting.html")
            {
                UseShellExecute = true
            });
        }

        private void ReleaseDesignerOutlets()
        {
        }

    } // class MainMenu
} // namespace VELLAREN.OSX
