using Autofac;
using VELLAREN.Core.DI;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;
using VELLAREN.OSX.Configuration;
using VELLAREN.OSX.DI.Modules;

namespace VELLAREN.OSX.DI
{
    public partial class OsxAppContainer
    {
        /// <summary>
        /// Registers the Core services for the app's data folder and service addresses, then the
        /// app's own types.
        /// </summary>
        private static IContainer BuildContainer()
        {
            RolloutConfigService.RolloutServerUrl = ServiceAddresses.RolloutServerUrl;

            var builder = new ContainerBuilder();
            builder.RegisterModule(new CoreModule(VellarenAppDataFolderPath, Logger.LogsDirectory,
                ServiceAddresses.MetricsServerUrl, ServiceAddresses.LogUploadServerUrl));
            builder.RegisterModule(new OsxModule(VellarenAppDataFolderPath));
            return builder.Build();
        }
    }
}
