using VELLAREN.Core;
using System.Diagnostics;

namespace VELLAREN.OsxUninstaller.Utils
{
    public static class UninstallUtils
    {
        public static async Task<String> UninstallApp()
        {
            var helperToolPath = "/Applications/BELLATIA VPN Client/BELLATIA VPN Client.app/Contents/Resources/BELLATIA VPN Client/Contents/MacOS/VELLARENHelperTool";
            
            using var helperProcess = new Process
            {
                EnableRaisingEvents = true,
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    FileName = helperToolPath,
                    Arguments = "--uninstall"
                }
            };

            return await WaitForExit(helperProcess, -1, false, "The uninstall process failed.");
        }

        public async static Task<String> WaitForExit(Process process, int timeout, bool shouldThrow, string message)
        {
            process.EnableRaisingEvents = true;
            TaskCompletionSource<bool> exitedTcs = new TaskCompletionSource<bool>();
            TaskCompletionSource<string> outputTcs = new TaskCompletionSource<string>();

            // Subscribed before Start so that a helper exiting immediately still completes the
            // task.
            process.Exited += (s, e) => exitedTcs.TrySetResult(true);

            // Start the process. A helper that is missing or cannot start reports failure.
            try
            {
                process.Start();
            }
            catch (Exception)
            {
                return "uninstall failed";
            }

            // Read output asynchronously
            new Thread(() =>
            {
                // Reading to the end on its own thread drains stdout, so the helper never blocks
                // on a full pipe while we wait for exit.
                string output = process.StandardOutput.ReadToEnd();
                outputTcs.SetResult(output);
            }).Start();

            // A timeout of -1 makes Task.Delay infinite, so only process exit can finish the wait.
            // A finite timeout that elapses first reports "uninstall failed".
            if (await Task.WhenAny(Task.Delay(timeout), exitedTcs.Task) != exitedTcs.Task) 
                return "uninstall failed";
            
            // The exit event can come before the reader has read all the output, so the result
            // is the whole output once the helper's side of the pipe is closed.
            return await outputTcs.Task;
        }
    }
}
