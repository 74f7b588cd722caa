using Foundation;

namespace VELLAREN.OSX.Configuration
{
    /// <summary>
    /// Addresses of the vendor's update rollout, metrics and log upload servers, read from the
    /// bundle's Info.plist so that a run can point them elsewhere.
    /// </summary>
    public static class ServiceAddresses
    {
        public static string RolloutServerUrl => Read("VellarenRolloutServerUrl");

        public static string MetricsServerUrl => Read("VellarenMetricsServerUrl");

        public static string LogUploadServerUrl => Read("VellarenLogUploadServerUrl");

        private static string Read(string key)
        {
            return NSBundle.MainBundle.InfoDictionary[new NSString(key)].ToString();
        }
    }
}
