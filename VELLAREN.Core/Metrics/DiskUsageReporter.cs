/*
 * Measures the data folder's total file size in bytes and records it as DISK_USAGE_BYTES on a
 * timer. Start creates the timer with no delay, so the first measurement runs at once on a
 * thread-pool thread and then every interval, 24 hours unless given. Errors while measuring are
 * logged and the next tick tries again.
 */
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Records the size of the data folder (bytes, all files below it) as a metric at start and
    /// then periodically.
    /// </summary>
    public class DiskUsageReporter
    {
        private static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(24);

        private readonly IMetricsClient metricsClient;
        private readonly string dataFolderPath;
        private readonly TimeSpan interval;
        /// <summary>
        /// Holding the timer in a field keeps it referenced so it keeps firing.
        /// </summary>
        private Timer? timer;

        public DiskUsageReporter(IMetricsClient metricsClient, string dataFolderPath, TimeSpan? interval = null)
        {
            this.metricsClient = metricsClient;
            this.dataFolderPath = dataFolderPath;
            this.interval = interval ?? DefaultInterval;
        }

        public void Start()
        {
            timer = new Timer(_ => Report(), null, TimeSpan.Zero, interval);
        }

        private void Report()
        {
            try
            {
                // Files in every subfolder are counted; a missing folder or an unreadable entry
                // throws and is caught below.
                var bytes = new DirectoryInfo(dataFolderPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                metricsClient.RecordMetric("DISK_USAGE_BYTES", bytes);
            }
            catch (Exception e)
            {
                Log.Error($"Cannot measure the size of {dataFolderPath}", e);
            }
        }
    }
}
