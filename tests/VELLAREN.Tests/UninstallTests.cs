/*
 * Runs the real uninstall job against a helper copied to the installed app's path, then checks how
 * UninstallUtils.WaitForExit turns a helper process into a message. It returns the whole standard
 * output, and reports failure when the process can't start or outlives the timeout. InstallHelper
 * must run before UninstallApp, which looks for the helper at HelperPath.
 */
using System.Diagnostics;
using VELLAREN.OsxUninstaller.Utils;
using Xunit;

namespace VELLAREN.Tests;

/// <summary>The uninstall job through UninstallUtils with the helper stand-in at its real path, and the rules
/// the uninstaller reads from the helper's output.</summary>
public class UninstallTests
{
    const string AppFolder = "/Applications/BELLATIA VPN Client";
    const string HelperPath = AppFolder + "/BELLATIA VPN Client.app/Contents/Resources/BELLATIA VPN Client/Contents/MacOS/VELLARENHelperTool";

    [Fact]
    public async Task UninstallAppRemovesTheInstalledAppThroughTheHelper()
    {
        // Remembered so that a helper present before the test is put back once the uninstall has
        // removed the app folder.
        var wasInstalled = File.Exists(HelperPath);
        InstallHelper();
        try
        {
            Assert.Equal("uninstall success", await UninstallUtils.UninstallApp());
            Assert.False(Directory.Exists(AppFolder));
        }
        finally
        {
            if (wasInstalled) InstallHelper();
        }
    }

    // Success and failure are matched whole by the caller; any other output gets its generic message.
    [Theory]
    [InlineData("printf 'uninstall success'", "uninstall success")]
    [InlineData("printf 'uninstall failed'; exit 1", "uninstall failed")]
    [InlineData("echo 'rm: cannot remove'", "rm: cannot remove\n")]
    [InlineData("(sleep 1.5; printf 'uninstall success') &", "uninstall success")]
    public async Task WaitForExitReturnsTheWholeHelperOutput(string script, string output)
    {
        // In the backgrounded case bash exits at once, but its child keeps standard output open,
        // so the output is read to its end and not cut off at exit.
        Assert.Equal(output, await UninstallUtils.WaitForExit(Bash(script), -1, false, "failed"));
    }

    [Fact]
    public async Task WaitForExitReportsFailureWhenTheHelperCannotStart()
    {
        var missing = new Process { StartInfo = { FileName = "/no/such/VELLARENHelperTool", RedirectStandardOutput = true } };
        // A file that doesn't exist makes the start fail, and that comes back as the failure text.
        Assert.Equal("uninstall failed", await UninstallUtils.WaitForExit(missing, -1, false, "failed"));
    }

    [Fact]
    public async Task WaitForExitReportsFailureWhenTheHelperOutlivesTheTimeout()
    {
        var process = Bash("sleep 10; printf 'uninstall success'");
        try
        {
            Assert.Equal("uninstall failed", await UninstallUtils.WaitForExit(process, 300, false, "failed"));
        }
        finally
        {
            // The sleep is still running after the 300 timeout, so it is killed here.
            process.Kill();
        }
    }

    static Process Bash(string script) =>
        new() { StartInfo = { FileName = "/bin/bash", ArgumentList = { "-c", script }, RedirectStandardOutput = true } };

    static void InstallHelper()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder to the folder holding the solution file.
        while (!File.Exists(Path.Combine(root, "VELLAREN.slnx")))
            root = Path.GetDirectoryName(root)!;
        Directory.CreateDirectory(Path.GetDirectoryName(HelperPath)!);
        File.Copy(Path.Combine(root, "stubs", "VELLARENHelperTool"), HelperPath, true);
        // Owner read, write and execute, with read and execute for everyone else, so the copy can
        // be started.
        File.SetUnixFileMode(HelperPath, (UnixFileMode)0b111_101_101);
    }
}
