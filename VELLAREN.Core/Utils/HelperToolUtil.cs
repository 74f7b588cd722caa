using System.ComponentModel;
using System.Diagnostics;
using VELLAREN.Core.Logging;
using VELLAREN.Core.OpenVpn;

namespace VELLAREN.Core.Utils
{
    /// <summary>The privileged helper tool is missing or cannot be run.</summary>
    public class HelperToolInstallationFailedException(string message, Exception? innerException = null) : Exception(message, innerException);

    /// <summary>
    /// Starts and stops openvpn through the privileged helper tool, which records the processes it
    /// starts so that only those are ever ended.
    /// </summary>
    public static class HelperToolUtil
    {
        public static string HelperToolPath { get; set; } =
            "/Applications/BELLATIA VPN Client/BELLATIA VPN Client.app/Contents/Resources/BELLATIA VPN Client/Contents/MacOS/VELLARENHelperTool";

        /// <summary>
        /// Starts openvpn for the config, held until a management client on 127.0.0.1:managementPort
        /// (password in managementPasswordFilePath) releases it; returns its process id.
        /// </summary>
        public static async Task<int> StartOpenVpnAsync(string configFilePath, int managementPort, string managementPasswordFilePath, string logFilePath)
        {
            var (exitCode, output) = await RunAsync("--start-openvpn", configFilePath, managementPort.ToString(), managementPasswordFilePath, logFilePath);
            return exitCode switch
            {
                0 when int.TryParse(output, out var pid) => pid,
                66 => throw new OvpnConfigurationNotFoundException(output),
                127 => throw new OvpnExecutableNotFoundException(output),
                _ => throw new OvpnProcessFailedToStartException($"The helper tool could not start openvpn ({exitCode}): {output}")
            };
        }

        public static async Task StopOpenVpnAsync(int pid)
        {
            var (exitCode, output) = await RunAsync("--stop-openvpn", pid.ToString());
            if (exitCode != 0)
                Log.Warning($"The helper tool could not stop openvpn {pid} ({exitCode}): {output}");
        }

        /// <summary>Ends every openvpn the helper tool started. Without the helper tool there are none.</summary>
        public static void KillAllOpenVpnProcesses()
        {
            if (!File.Exists(HelperToolPath))
            {
                Log.Warning($"No helper tool at {HelperToolPath}, so no OpenVPN processes of ours to end");
                return;
            }
            var (exitCode, output) = RunAsync("--kill-all-openvpn").GetAwaiter().GetResult();
            if (exitCode != 0)
                Log.Warning($"The helper tool could not end the OpenVPN processes ({exitCode}): {output}");
        }

        private static async Task<(int ExitCode, string Output)> RunAsync(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(HelperToolPath) { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            try
            {
                using var process = Process.Start(startInfo)!;
                // Not resumed on the caller's context: KillAllOpenVpnProcesses blocks the main thread on this.
                var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                await process.WaitForExitAsync().ConfigureAwait(false);
                return (process.ExitCode, output.Trim());
            }
            catch (Win32Exception e)
            {
                throw new HelperToolInstallationFailedException($"The helper tool at {HelperToolPath} cannot be run", e);
            }
        }
    }
}
