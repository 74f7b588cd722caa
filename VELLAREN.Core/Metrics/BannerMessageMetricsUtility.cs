using VELLAREN.Core.DataModels;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Records a banner (compliance) message that could not be shown because reading it failed.
    /// </summary>
    public class BannerMessageMetricsUtility
    {
        private readonly IMetricsClient _metricsClient;

        public BannerMessageMetricsUtility(IMetricsClient metricsClient)
        {
            _metricsClient = metricsClient;
        }

        public void HandleBannerMessageErrorMetrics(BannerMessageEvent bannerMessageEvent)
        {
            _metricsClient.RecordMetric("BANNER_MESSAGE_ERROR");
            _metricsClient.RecordAnalytic("BANNER_MESSAGE_ERROR", 1, bannerMessageEvent.Exception?.ToString() ?? "");
        }
    }
}
