/*
 * Program entry point. It initializes AppKit and logging, installs a global unhandled-exception
 * logger, and exits when another process with the app's name is running. It then kills leftover
 * OpenVPN processes and runs the AppKit main loop. Exceptions caught around the main loop and
 * those raised on other threads both go through LogCrash, which records a crash metric and then
 * tries to disconnect every connection.
 */
using AppKit;

using System;

using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Utils;
using VELLAREN.OSX.DI;
using Autofac;

namespace VELLAREN.OSX
{
    static class MainClass
    {
        /// <summary>
        /// NSApplication.Init must come before any AppKit type, such as the NSAlert below, is
        /// created. The logger is initialized before the first Log call, including those made by
        /// the exception handler.
        /// </summary>
        static void Main(string[] args)
        {
            NSApplication.Init();
            Logger.InitLogger();

            // Handle unhandled exceptions on threads that was not started by the application (e.g. Main thread is typically started by the OS)
            AppDomain.CurrentDomain.UnhandledException += (sender, @event) =>
            {
                Log.Error("Global Unhandled Exception Detected");
                LogCrash((Exception)@event.ExceptionObject);
            };

            // GetProcessesByName includes the current process. For example, a second launch finds
            // 2 processes, shows the alert and returns without starting the main loop.
            var runningProcesses = System.Diagnostics.Process.GetProcessesByName(Strings.AppName);
            if (runningProcesses.Length > 1)
            {
                var dialog = new NSAlert()
                {
                    MessageText = string.Format(Strings.MultipleInstancesMessage_FORMAT, Strings.AppName)
                };
                dialog.RunModal();

                return;
            }

            try
            {
                Log.Verbose("Attempting to kill all dangling OpenVPN processes");

                // Clean up any old rouge OVPN processes that are still running
                HelperToolUtil.KillAllOpenVpnProcesses();

                Log.Verbose("Dangling OpenVPN processes killed successfully");

                // Blocks until the application exits; an exception escaping it is handled by the
                // catch below.
                NSApplication.Main(args);
            }
            catch (Exception e)
            {
                LogCrash(e);
            }
        }

        private static void LogCrash(Exception e)
        {
            // Logs the exception along with the app version, OS platform and OS description, then
            // records the crash metric before CleanUp starts disconnecting.
            Log.Error("Unexpected exception occurred. Cleaning resources.", e);
            Log.Debug($"Unexpected exception app version: {VersionUtils.GetAppVersion()}");
            Log.Debug($"Unexpected exception os platform: {VersionUtils.GetOsPlatform()}");
            Log.Debug($"Unexpected exception os version: {VersionUtils.GetOsDescription()}");

            CrashManager crashManager;
            using (var scope = OsxAppContainer.Container.BeginLifetimeScope())
            {
                crashManager = scope.Resolve<CrashManager>();
            }
            crashManager.RecordCrashMetric(e);
            CleanUp();
        }

        private static void CleanUp()
        {
            try
            {
                Log.Information("Attempting to terminate all OpenVPN processes");
                using (var scope = OsxAppContainer.Container.BeginLifetimeScope())
                {
                    var connectionCoordinator = scope.Resolve<IConnectionCoordinator>();
                    // Task.Run plus Wait blocks this thread until DisconnectAllAsync finishes. A
                    // failure surfaces from Wait wrapped in an AggregateException and is logged by
                    // the catch.
                    System.Threading.Tasks.Task.Run(async () => await connectionCoordinator.DisconnectAllAsync()).Wait();
                }
            }
            catch(Exception e)
            {
                Log.Error("Exception occurred in cleanup.", e);
            }
        }
    }
}
