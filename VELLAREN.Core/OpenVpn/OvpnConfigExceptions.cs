namespace VELLAREN.Core.OpenVpn
{
    /// <summary>The config uses a flag that runs a program or takes over what the app drives.</summary>
    public class OvpnFlagNotSupportedException : Exception
    {
        public OvpnFlagNotSupportedException(string flag) : base($"OpenVPN flag \"{flag}\" is not supported")
        {
            Flag = flag;
        }

        public string Flag { get; }
    }

    /// <summary>A flag lacks the argument it needs.</summary>
    public class OvpnFlagNotFormattedCorrectlyException : Exception
    {
        public OvpnFlagNotFormattedCorrectlyException(string flag) : base($"OpenVPN flag \"{flag}\" is not formatted correctly")
        {
            Flag = flag;
        }

        public string Flag { get; }
    }

    /// <summary>A file path in the config holds a backslash (OpenVPN reads it as an escape).</summary>
    public class BadBackslashUsageException : Exception
    {
        public BadBackslashUsageException(string filePath) : base($"File path \"{filePath}\" holds a backslash")
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }

    /// <summary>A file the config names does not exist.</summary>
    public class FileDoesNotExistException : Exception
    {
        public FileDoesNotExistException(string flag, string filePath) : base($"{flag}: file \"{filePath}\" does not exist")
        {
            Flag = flag;
            FilePath = filePath;
        }

        public string Flag { get; }
        public string FilePath { get; }
    }

    /// <summary>The config has cert without key or key without cert.</summary>
    public class MissingCertOrKeyFlagException : Exception
    {
        public MissingCertOrKeyFlagException() : base("The config needs both cert and key, or neither") { }
    }

    /// <summary>The config has no way to authenticate: no cert and key, no pkcs12, no auth-user-pass.</summary>
    public class MissingAuthException : Exception
    {
        public MissingAuthException() : base("The config has no cert and key, pkcs12 or auth-user-pass") { }
    }

    /// <summary>A pull-filter drops the server's echo options, which carry the banner.</summary>
    public class PullFilterEchoException : Exception
    {
        public PullFilterEchoException() : base("A pull-filter in the config drops echo") { }
    }
}
