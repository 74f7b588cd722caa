/*
 * Tracks crashes across launches with a flag file whose presence alone means the last run crashed,
 * and records crash or no-crash values through the metrics client. RecordCrashMetric writes the
 * flag and records the crash, ApplicationCrashDetected reads it at the next launch and
 * ResetCrashOccurredValue clears it. SendLogs is independent of the flag: it builds a zip of the
 * logs folder in memory and PUTs it to the log server synchronously, reporting failure through its
 * return value rather than throwing.
 */
using System.IO.Compression;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Keeps a crash flag file across launches, records crash / no-crash metrics and uploads the
    /// zipped log files to the log server.
    /// </summary>
    public class CrashManager
    {
        private const string CrashMetricName = "APPLICATION_CRASH";

        private readonly IMetricsClient metricsClient;
        private readonly string crashFlagFilePath;
        private readonly string logsFolderPath;
        private readonly string logUploadServerUrl;

        public CrashManager(IMetricsClient metricsClient, string dataFolderPath, string logsFolderPath, string logUploadServerUrl)
        {
            this.metricsClient = metricsClient;
            // The flag lives in the data folder, not the logs folder.
            crashFlagFilePath = Path.Combine(dataFolderPath, "crash-occurred");
            this.logsFolderPath = logsFolderPath;
            this.logUploadServerUrl = logUploadServerUrl;
        }

        /// <summary>
        /// Only the file's existence counts; its timestamp content is never read back.
        /// </summary>
        public bool ApplicationCrashDetected() => File.Exists(crashFlagFilePath);

        public void ResetCrashOccurredValue()
        {
            File.Delete(crashFlagFilePath);
        }

        public void RecordCrashMetric(Exception exception)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(crashFlagFilePath)!);
                // Written before the metrics, and a failed write is only logged, so the metrics
                // below are recorded even when the flag cannot be stored.
                File.WriteAllText(crashFlagFilePath, DateTime.UtcNow.ToString("o"));
            }
            catch (Exception e)
            {
                Log.Error($"Cannot write the crash flag {crashFlagFilePath}", e);
            }
            // A metric with the client's default value plus an analytic of value 1 carrying the
            // full exception text.
            metricsClient.RecordMetric(CrashMetricName);
            metricsClient.RecordAnalytic(CrashMetricName, 1, exception.ToString());
        }

        public void RecordNoCrashMetric()
        {
            // The counterpart of RecordCrashMetric, recording the same name with value 0.
            metricsClient.RecordMetric(CrashMetricName, 0);
        }

        /// <summary>
        /// Zips the log files and PUTs the zip to the log server under its own name.
        /// </summary>
        /// <returns>Whether the server accepted it, and the uploaded file's name.</returns>
        public (bool success, string fileName) SendLogs()
        {
            // Machine name plus the UTC time to milliseconds with a trailing Z, so uploads from
            // one machine differ by time.
            var fileName = $"logs-{Environment.MachineName}-{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}.zip";
            try
            {
                using var zip = new MemoryStream();
                // leaveOpen is true so the MemoryStream outlives the archive; disposing the
                // archive first writes the zip's central directory, which must happen before
                // ToArray below.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    foreach (var logFile in Directory.GetFiles(logsFolderPath))
                    {
                        // The current log file is still open for writing by the logger.
                        using var source = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        // Each entry is named by the file name only, so subfolders of the logs
                        // folder are not included.
                        using var entry = archive.CreateEntry(Path.GetFileName(logFile)).Open();
                        source.CopyTo(entry);
                    }
                }

                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                // The whole zip is held in memory at once.
                var content = new ByteArrayContent(zip.ToArray());
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
                // A base URL ending in '/' is trimmed so exactly one slash joins it to the escaped
                // file name; the call blocks the calling thread for up to the 60 s timeout.
                using var response = client.PutAsync($"{logUploadServerUrl.TrimEnd('/')}/{Uri.EscapeDataString(fileName)}", content).GetAwaiter().GetResult();
                Log.Debug($"Log upload of {fileName} answered {(int)response.StatusCode}");
                // A non-success status returns false without an exception, while network or file
                // errors reach the catch below.
                return (response.IsSuccessStatusCode, fileName);
            }
            catch (Exception e)
            {
                Log.Error($"Cannot upload the logs to {logUploadServerUrl}", e);
                // The file name is returned even on failure, so the caller can name the attempted
                // upload.
                return (false, fileName);
            }
        }
    }
}
