using Autofac;
using VELLAREN.Core;
using VELLAREN.OSX.Model;
using VELLAREN.OSX.Updater;
using VELLAREN.OSX.ViewControllers;
using VELLAREN.OSX.ViewControllers.Model;

namespace VELLAREN.OSX.DI.Modules
{
    /// <summary>
    /// The app's own types: the profiles bag and what hangs off it are shared, and a
    /// ConnectableProfile is made for each profile.
    /// </summary>
    public class OsxModule : Module
    {
        private readonly string appDataFolder;

        public OsxModule(string appDataFolder)
        {
            this.appDataFolder = appDataFolder;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ConnectableProfilesBag>().SingleInstance();
            builder.RegisterType<ConnectableProfile>().InstancePerDependency();
            builder.RegisterType<TrayIconController>().SingleInstance();
            builder.RegisterType<ConnectionDetailsViewModel>().SingleInstance();
            builder.Register(c => new OsxUpdater(appDataFolder, c.Resolve<IConnectionProfileManager>())).As<IUpdater>().SingleInstance();
        }
    }
}
