using VELLAREN.Core.Metadata;
using VELLAREN.Core.DataModels;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Records metrics (a name, a count and an optional dimension) and analytics (a name, a count,
    /// free text and the endpoint id) in the metrics database for the agent to send.
    /// </summary>
    public interface IMetricsClient
    {
        string DatabaseFilePath { get; }

        void RecordMetric(string name, long value = 1, string? dimension = null);

        void RecordAnalytic(string name, long value = 1, string info = "", string endpointId = "");

        /// <summary>Records the bytes a connection sent and received.</summary>
        Task RecordBytesMetricsAndAnalytics(IConnectionManager connectionManager);

        /// <summary>Records which kind of profile is being connected.</summary>
        void RecordConnectionProfileType(OvpnConnectionProfile profile);
    }
}
