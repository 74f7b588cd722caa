using System.Text.RegularExpressions;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// Checks an OpenVPN client config before it is stored as a profile: flags the app cannot allow,
    /// missing arguments, the files the config names, a way to authenticate and banner-dropping pull-filters.
    /// </summary>
    public static class OvpnConfigValidator
    {
        // Flags that run a program or take over what the app itself drives; any management-* flag too.
        private static readonly HashSet<string> UnsupportedFlags = new()
        {
            "up", "down", "route-up", "route-pre-down", "ipchange", "tls-verify", "plugin", "script-security", "management"
        };

        // Flags whose first argument is a file (relative paths from the config's folder).
        private static readonly HashSet<string> FileFlags = new()
        {
            "ca", "cert", "key", "pkcs12", "tls-auth", "tls-crypt", "crl-verify", "extra-certs"
        };

        private static readonly Regex Token = new(@"""((?:[^""\\]|\\.)*)""|'([^']*)'|(\S+)");

        /// <summary>
        /// Throws the exception for the first rule the config breaks; returns the host of the first
        /// <c>remote</c> flag, or null when there is none.
        /// </summary>
        public static string? Validate(string configFilePath, string configText)
        {
            var present = new HashSet<string>();
            string? remoteHost = null;
            bool? pullFilterDropsEcho = null;
            string? openBlock = null;
            foreach (var rawLine in configText.Split('\n'))
            {
                var line = rawLine.Trim();
                if (openBlock != null)
                {
                    if (line == $"</{openBlock}>")
                        openBlock = null;
                    continue;
                }
                if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                    continue;
                if (line.Length > 2 && line[0] == '<' && line[^1] == '>')
                {
                    // An inline <flag>...</flag> block stands for the flag with its content.
                    openBlock = line[1..^1];
                    CheckSupported(openBlock);
                    present.Add(openBlock);
                    continue;
                }

                var args = Token.Matches(line).Select(m => m.Groups[1].Success ? m.Groups[1].Value
                    : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).ToList();
                var flag = args[0].StartsWith("--") ? args[0][2..] : args[0];
                CheckSupported(flag);
                present.Add(flag);
                if (flag == "remote")
                {
                    if (args.Count < 2)
                        throw new OvpnFlagNotFormattedCorrectlyException(flag);
                    remoteHost ??= args[1];
                }
                else if (FileFlags.Contains(flag))
                {
                    if (args.Count < 2)
                        throw new OvpnFlagNotFormattedCorrectlyException(flag);
                    if (args[1].Contains('\\'))
                        throw new BadBackslashUsageException(args[1]);
                    var filePath = Path.GetFullPath(args[1], Path.GetDirectoryName(Path.GetFullPath(configFilePath))!);
                    if (!File.Exists(filePath) && !Directory.Exists(filePath))
                        throw new FileDoesNotExistException(flag, filePath);
                }
                else if (flag == "pull-filter" && args.Count >= 3 && pullFilterDropsEcho == null
                         && args[2].Length > 0 && "echo".StartsWith(args[2].TrimEnd(), StringComparison.Ordinal))
                {
                    // The first filter matching every pushed echo decides its fate.
                    pullFilterDropsEcho = args[1] != "accept";
                }
            }
            if (openBlock != null)
                throw new OvpnFlagNotFormattedCorrectlyException(openBlock);

            if (present.Contains("cert") != present.Contains("key"))
                throw new MissingCertOrKeyFlagException();
            if (!present.Contains("cert") && !present.Contains("pkcs12") && !present.Contains("auth-user-pass"))
                throw new MissingAuthException();
            if (pullFilterDropsEcho == true)
                throw new PullFilterEchoException();
            return remoteHost;
        }

        private static void CheckSupported(string flag)
        {
            if (UnsupportedFlags.Contains(flag) || flag.StartsWith("management-"))
                throw new OvpnFlagNotSupportedException(flag);
        }
    }
}
