/*
 * Gives NetSparkle the app's metadata from the main bundle's Info.plist rather than from .NET
 * assembly attributes.
 */
using Foundation;
using NetSparkleUpdater.Interfaces;

namespace VELLAREN.OSX.Updater
{
    public class OsxAssemblyAccessor : IAssemblyAccessor
    {
        public OsxAssemblyAccessor()
        {
            
        }

        public string AssemblyCompany
        {
            get
            {
                // Company, title and product all return the same CFBundleName value.
                return NSBundle.MainBundle.InfoDictionary[new NSString("CFBundleName")].ToString();
            }
        }

        public string AssemblyCopyright => "";

        public string AssemblyDescription
        {
            get
            {
                // The description is the bundle identifier, not human-readable text.
                return NSBundle.MainBundle.InfoDictionary[new NSString("CFBundleIdentifier")].ToString();
            }
        }

        public string AssemblyTitle
        {
            get
            {
                return NSBundle.MainBundle.InfoDictionary[new NSString("CFBundleName")].ToString();
            }
        }

        public string AssemblyProduct
        {
            get
            {
                return NSBundle.MainBundle.InfoDictionary[new NSString("CFBundleName")].ToString();
            }
        }

        public string AssemblyVersion
        {
            get
            {
                // NetSparkle compares this CFBundleVersion value against the versions in the
                // appcast.
                return NSBundle.MainBundle.InfoDictionary[new NSString("CFBundleVersion")].ToString();
            }
        }
    }
}
