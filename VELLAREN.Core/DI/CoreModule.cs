using Autofac;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Preferences;

namespace VELLAREN.Core.DI
{
    /// <summary>
    /// The Core's shared services for one data folder, each a single instance.
    /// </summary>
    public class CoreModule : Module
    {
        private readonly string dataFolderPath;
        private readonly string logsFolderPath;
        private readonly string metricsServerUrl;
        private readonly string logUploadServerUrl;

        public CoreModule(string dataFolderPath, string logsFolderPath, string metricsServerUrl, string logUploadServerUrl)
        {
            this.dataFolderPath = dataFolderPath;
            this.logsFolderPath = logsFolderPath;
            this.metricsServerUrl = metricsServerUrl;
            this.logUploadServerUrl = logUploadServerUrl;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // Built by reflection, so a folder access error reaches MainMenu nested as it expects.
            builder.RegisterType<ConnectionProfileManager>().As<IConnectionProfileManager>()
                .WithParameter("appDataFolderPath", dataFolderPath).SingleInstance();
            builder.Register(c => new MetricsClient(Path.Combine(dataFolderPath, "metrics.db"))).As<IMetricsClient>().SingleInstance();
            builder.Register(c => new MetricsAgent(c.Resolve<IMetricsClient>(), metricsServerUrl)).SingleInstance();
            builder.Register(c => new CrashManager(c.Resolve<IMetricsClient>(), dataFolderPath, logsFolderPath, logUploadServerUrl)).SingleInstance();
            builder.Register(c => new DiskUsageReporter(c.Resolve<IMetricsClient>(), dataFolderPath)).SingleInstance();
            builder.Register(c => new PreferencesManager(dataFolderPath)).As<IPreferencesManager>().SingleInstance();
            builder.RegisterType<BannerMessageMetricsUtility>().SingleInstance();
            builder.RegisterType<ConnectionCoordinator>().As<IConnectionCoordinator>().SingleInstance();
            // One manager per profile, resolved in a child scope that is disposed at once: the
            // scope must not own it.
            builder.RegisterType<OvpnConnectionManager>().As<IConnectionManager>().InstancePerDependency().ExternallyOwned();
        }
    }
}
