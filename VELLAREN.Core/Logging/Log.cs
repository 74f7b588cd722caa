using Serilog.Events;

namespace VELLAREN.Core.Logging
{
    /// <summary>
    /// The application's logging calls, written through Serilog. Messages are logged as text,
    /// never parsed as templates, so braces in them stay as they are.
    /// </summary>
    public static class Log
    {
        public static void Verbose(string message) => Write(LogEventLevel.Verbose, message, null);

        public static void Debug(string message) => Write(LogEventLevel.Debug, message, null);

        public static void Information(string message) => Write(LogEventLevel.Information, message, null);

        public static void Warning(string message) => Write(LogEventLevel.Warning, message, null);

        public static void Error(string message, Exception? exception = null) => Write(LogEventLevel.Error, message, exception);

        private static void Write(LogEventLevel level, string message, Exception? exception)
        {
            Serilog.Log.Write(level, exception, "{Message:l}", message);
        }
    }
}
