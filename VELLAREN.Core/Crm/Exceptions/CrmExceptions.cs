namespace VELLAREN.Core.Crm.Exceptions
{
    // Client route monitoring failures; MetricName is the metric the UI records for each.

    public class CrmNonFatalException(string metricName, string message) : Exception(message)
    {
        public string MetricName { get; } = metricName;
    }

    public class CrmFatalException(string metricName, string message) : Exception(message)
    {
        public string MetricName { get; } = metricName;
    }
}
