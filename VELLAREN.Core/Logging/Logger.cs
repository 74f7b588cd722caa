using Serilog;

namespace VELLAREN.Core.Logging
{
    /// <summary>
    /// Sets up Serilog: daily rolling files under the app data directory's logs folder.
    /// </summary>
    public static class Logger
    {
        public static string LogsDirectory => Path.Combine(FileSystemUtil.GetAppDataDirectory(), "logs");

        public static void InitLogger()
        {
            Serilog.Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(Path.Combine(LogsDirectory, "vellaren-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 10 * 1024 * 1024,
                    rollOnFileSizeLimit: true)
                .CreateLogger();
        }
    }
}
