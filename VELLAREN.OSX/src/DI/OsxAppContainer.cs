/*
 * Exposes one Autofac container, built by BuildContainer on the first read of Container and reused
 * after that, plus app data paths that are computed once when the type initializes.
 */
using Autofac;
using Serilog;
using System.IO;
using System.Net.Http;
using VELLAREN.Core;
using VELLAREN.Core.DI;
using VELLAREN.OSX.Configuration;
using VELLAREN.OSX.DI.Modules;

namespace VELLAREN.OSX.DI
{
    public partial class OsxAppContainer
    {
        private static IContainer container;

        public static IContainer Container
        {
            get
            {
                // The lock stops two threads that read Container for the first time at once from
                // building two containers.
                lock (typeof(OsxAppContainer))
                {
                    if (container == null)
                    {
                        container = BuildContainer();
                    }
                }

                return container;
            }
        }

        public static string AppDataPath = FileSystemUtil.GetAppDataDirectory();
        public static readonly string VellarenAppDataFolderPath = Path.Combine(AppDataPath, "MelnoRo");
    }
}
