using VELLAREN.Core.Metadata;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Writes metrics and analytics rows to the SQLite database at the path given to it. A failed
    /// write is logged and never breaks the caller.
    /// </summary>
    public class MetricsClient : IMetricsClient
    {
        public string DatabaseFilePath { get; }

        private bool tablesReady;

        public MetricsClient(string databaseFilePath)
        {
            DatabaseFilePath = databaseFilePath;
        }

        public void RecordMetric(string name, long value = 1, string? dimension = null)
        {
            Record(name, () => DatabaseUtils.InsertMetric(DatabaseFilePath, name, value, dimension));
        }

        public void RecordAnalytic(string name, long value = 1, string info = "", string endpointId = "")
        {
            Record(name, () => DatabaseUtils.InsertAnalytic(DatabaseFilePath, name, value, info, endpointId));
        }

        public Task RecordBytesMetricsAndAnalytics(IConnectionManager connectionManager)
        {
            RecordMetric("VPN_BYTES_IN", connectionManager.BytesIn);
            RecordMetric("VPN_BYTES_OUT", connectionManager.BytesOut);
            RecordAnalytic("VPN_BYTES", 1, $"in={connectionManager.BytesIn} out={connectionManager.BytesOut}");
            return Task.CompletedTask;
        }

        /// <summary>The profile's authentication kind, read from its config's flags.</summary>
        public void RecordConnectionProfileType(OvpnConnectionProfile profile)
        {
            Record("CONNECTION_PROFILE_TYPE", () =>
            {
                var flags = File.ReadLines(profile.OvpnConfigFilePath)
                    .Select(line => line.Trim().TrimStart('<').Split(' ', '\t', '>')[0]).ToHashSet();
                var type = flags.Contains("auth-federate") ? "FEDERATED_AUTH"
                    : flags.Contains("static-challenge") ? "USER_PASSWORD_MFA"
                    : flags.Contains("auth-user-pass") ? "USER_PASSWORD"
                    : "MUTUAL_AUTH";
                DatabaseUtils.InsertMetric(DatabaseFilePath, "CONNECTION_PROFILE_TYPE", 1, type);
            });
        }

        private void Record(string name, Action insert)
        {
            try
            {
                // A record made before the app creates the tables (e.g. the crash metric) still lands.
                if (!tablesReady)
                {
                    DatabaseUtils.InitializeTables(DatabaseFilePath);
                    tablesReady = true;
                }
                insert();
            }
            catch (Exception e)
            {
                Log.Error($"Cannot record {name} in {DatabaseFilePath}", e);
            }
        }
    }
}
