/*
 * Sends the rows not yet sent from the metrics client's database to the metrics server. Start
 * fires SendUnsentRows first after one full interval, 15 minutes unless given, then every
 * interval. Shutdown stops the timer and sends once more on the calling thread. Each send reads
 * both tables, POSTs them together as one JSON body and only on a success status marks exactly
 * those row ids sent.
 */
using System.Text;
using System.Text.Json;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Sends the metrics and analytics rows not yet sent to the metrics server as one JSON POST,
    /// on a timer and once more at shutdown, and marks them sent when the server accepts them.
    /// </summary>
    public class MetricsAgent
    {
        private static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(15);

        private readonly IMetricsClient metricsClient;
        private readonly string metricsServerUrl;
        private readonly TimeSpan interval;
        /// <summary>
        /// Serialises a timer send with the one in Shutdown, so a batch is never read and posted
        /// twice at once.
        /// </summary>
        private readonly object sendLock = new();
        private Timer? timer;

        public MetricsAgent(IMetricsClient metricsClient, string metricsServerUrl, TimeSpan? interval = null)
        {
            this.metricsClient = metricsClient;
            this.metricsServerUrl = metricsServerUrl;
            this.interval = interval ?? DefaultInterval;
        }

        public void Start()
        {
            // The due time is the interval, not zero, so nothing is sent right at start.
            timer = new Timer(_ => SendUnsentRows(), null, interval, interval);
        }

        public void Shutdown()
        {
            timer?.Dispose();
            timer = null;
            // Runs after the timer is disposed; if a timer send is still running, the lock makes
            // this one wait and then find only what that send left unsent.
            SendUnsentRows();
        }

        private void SendUnsentRows()
        {
            lock (sendLock)
            {
                try
                {
                    var path = metricsClient.DatabaseFilePath;
                    var metrics = DatabaseUtils.GetUnsentRows(path, DatabaseUtils.MetricsTable);
                    var analytics = DatabaseUtils.GetUnsentRows(path, DatabaseUtils.AnalyticsTable);
                    // With nothing to send, no request is made.
                    if (metrics.Count == 0 && analytics.Count == 0)
                    {
                        return;
                    }

                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    // The body is an object with metrics and analytics arrays; metrics carry
                    // Dimension taken from the row's Info, and analytics carry Info and
                    // EndpointId.
                    var json = JsonSerializer.Serialize(new
                    {
                        metrics = metrics.Select(m => new { m.Name, m.Value, Dimension = m.Info, m.Timestamp }),
                        analytics = analytics.Select(a => new { a.Name, a.Value, a.Info, a.EndpointId, a.Timestamp })
                    });
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var response = client.PostAsync(metricsServerUrl, content).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        Log.Warning($"Metrics server {metricsServerUrl} answered {(int)response.StatusCode}; rows kept for the next send");
                        return;
                    }

                    // Only the ids read above are marked, so rows inserted while the request was
                    // running stay unsent for the next send.
                    DatabaseUtils.MarkRowsSent(path, DatabaseUtils.MetricsTable, metrics.Select(m => m.Id));
                    DatabaseUtils.MarkRowsSent(path, DatabaseUtils.AnalyticsTable, analytics.Select(a => a.Id));
                    Log.Debug($"Sent {metrics.Count} metrics and {analytics.Count} analytics to {metricsServerUrl}");
                }
                catch (Exception e)
                {
                    Log.Error($"Cannot send metrics to {metricsServerUrl}", e);
                }
            }
        }
    }
}
