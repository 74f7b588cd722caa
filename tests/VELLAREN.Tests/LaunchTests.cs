/*
 * An end-to-end test runs the built app from a temp bundle with its own HOME. Its rollout and
 * metrics URLs point at a LocalHttpServer, and the test drives it through standard input, then
 * checks its text output, exit code and the metrics it posted. A second test shows that the
 * helper's kill-all completes on a thread whose synchronization context never runs posted work.
 * The class shares the updater tests' collection so the two never run in parallel.
 */
using System.Diagnostics;
using System.Text;
using VELLAREN.Core.Utils;
using Xunit;

namespace VELLAREN.Tests;

/// <summary>
/// The launch job as a user meets it: the app started from a copy of its bundle, with a home of its own and its
/// servers on 127.0.0.1. In the non-parallel collection: the app's start ends the helper's openvpn processes.
/// </summary>
[Collection(nameof(UpdaterTests))]
public class LaunchTests
{
    [Fact]
    public async Task AppStartsWithTheConnectWindowAndSendsItsMetricsWhenQuit()
    {
        var dir = Directory.CreateTempSubdirectory("launch-").FullName;
        var bundle = Path.Combine(dir, "bundle");
        Directory.CreateDirectory(bundle);
        // The bundle symlinks every output file. The executable, its dll and Info.plist are
        // swapped for real copies, so editing Info.plist below leaves the build output untouched.
        foreach (var entry in Directory.GetFileSystemEntries(AppContext.BaseDirectory))
            File.CreateSymbolicLink(Path.Combine(bundle, Path.GetFileName(entry)), entry);
        foreach (var name in new[] { "BELLATIA VPN Client", "BELLATIA VPN Client.dll", "Info.plist" })
        {
            File.Delete(Path.Combine(bundle, name));
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(bundle, name));
        }

        using var server = new LocalHttpServer { DefaultStatus = 200 };
        // The rollout config for both platform folders points its default at an empty appcast on
        // the local server.
        foreach (var platform in new[] { "OSX", "OSX_ARM64" })
            server.Files[$"/{platform}/rollout-config.json"] = (200, $"{{\"default\": \"{server.Url}/appcast.xml\"}}");
        server.Files["/appcast.xml"] = (200, "<rss><channel></channel></rss>");
        var plist = Path.Combine(bundle, "Info.plist");
        // Points the rollout and metrics base URLs in the copied Info.plist at the local server.
        File.WriteAllText(plist, File.ReadAllText(plist)
            .Replace("https://rollout.vendor.example", server.Url).Replace("https://metrics.vendor.example", server.Url + "/metrics"));

        var start = new ProcessStartInfo(Path.Combine(bundle, "BELLATIA VPN Client"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = bundle
        };
        // A fresh HOME, so the app starts with no saved profiles.
        start.Environment["HOME"] = Directory.CreateDirectory(Path.Combine(dir, "home")).FullName;
        using var app = Process.Start(start)!;
        string output;
        try
        {
            // One menu command on stdin quits the app. Output is read until the app closes stdout,
            // bounded to one minute.
            await app.StandardInput.WriteLineAsync("menu Quit BELLATIA VPN Client");
            output = await app.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromMinutes(1));
            await app.WaitForExitAsync();
        }
        finally
        {
            // Ends the app on a timeout or failure so it does not outlive the test.
            if (!app.HasExited) app.Kill();
        }

        Assert.Equal(0, app.ExitCode);
        Assert.Contains("=== BELLATIA VPN Client (window 1 of 1) ===", output);
        Assert.Contains("EmptyDisconnectedProfileView: \"No saved profiles.", output);
        Assert.Contains("=== application terminated ===", output);
        lock (server.Requests)
            Assert.Contains(server.Requests, r => r.Path == "/metrics" && Encoding.UTF8.GetString(r.Body).Contains("CLICK_LAUNCH_DESKTOP_APP"));
        Directory.Delete(dir, true);
    }

    // At start the main thread waits for the helper's kill-all before its run loop serves anything posted to it.
    [Fact]
    public void KillingLeftoverOpenVpnAtStartDoesNotNeedTheMainThread()
    {
        // A stub that sleeps 0.3 s and exits stands in for the helper tool.
        var helper = Path.Combine(Directory.CreateTempSubdirectory("helper-").FullName, "helper");
        File.WriteAllText(helper, "#!/bin/sh\nsleep 0.3\n");
        // Owner read, write and execute; group and others read and execute.
        File.SetUnixFileMode(helper, (UnixFileMode)0b111_101_101);
        var saved = HelperToolUtil.HelperToolPath;
        HelperToolUtil.HelperToolPath = helper;
        // The thread installs a context whose Post discards its callbacks, like a main thread
        // whose run loop has not started. If kill-all waited on work posted to that context, Join
        // would time out.
        var main = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadNotRunning());
            HelperToolUtil.KillAllOpenVpnProcesses();
        }) { IsBackground = true };
        main.Start();
        try
        {
            Assert.True(main.Join(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Restored because the path is static and other tests use it.
            HelperToolUtil.HelperToolPath = saved;
        }
    }

    sealed class MainThreadNotRunning : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) { }
    }
}
