// Stand-in for the NetSparkleUpdater library (not served here): the update check loop, download, signature check and install.
using System.Diagnostics;
using System.Xml.Linq;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace NetSparkleUpdater
{
    /// <summary>
    /// Reads a Sparkle appcast (rss/channel/item with an enclosure carrying sparkle:version,
    /// sparkle:shortVersionString, url, length and sparkle:edSignature), offers the items newer than the
    /// installed version through the UI factory, and downloads, checks and runs the one the user installs.
    /// </summary>
    public class SparkleUpdater
    {
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        private static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        private readonly string _appCastUrl;
        private readonly Ed25519Checker _signatureVerifier;
        private SynchronizationContext _uiContext;

        /// <summary>
        /// The library's constructor accepts any ISignatureVerifier, while this stub accepts only
        /// Ed25519Checker.
        /// </summary>
        public SparkleUpdater(string appcastUrl, Ed25519Checker signatureVerifier)
        {
            _appCastUrl = appcastUrl;
            _signatureVerifier = signatureVerifier;
        }

        public IUIFactory UIFactory { get; set; }
        public JSONConfiguration Configuration { get; set; }
        /// <summary>When true the app is shut down once the installer has been started.</summary>
        public bool RelaunchAfterUpdate { get; set; }
        /// <summary>Added after the installer's path on its command line.</summary>
        public string CustomInstallerArguments { get; set; } = "";
        /// <summary>When true the windows are created and updated through the synchronization context current at StartLoop.</summary>
        public bool ShowsUIOnMainThread { get; set; }
        public TimeSpan CheckServerFrequency { get; set; } = TimeSpan.FromHours(24);

        /// <summary>
        /// Checks now (doInitialCheck; unless forceInitialCheck, only once CheckServerFrequency has passed
        /// since the last check) and then every CheckServerFrequency, on a background task.
        /// </summary>
        public void StartLoop(bool doInitialCheck, bool forceInitialCheck)
        {
            _uiContext = SynchronizationContext.Current;
            Task.Run(async () =>
            {
                TimeSpan firstWait = !doInitialCheck ? CheckServerFrequency
                    : forceInitialCheck ? TimeSpan.Zero
                    : Configuration.LastCheckTime + CheckServerFrequency - DateTime.UtcNow;
                if (firstWait > TimeSpan.Zero)
                {
                    await Task.Delay(firstWait);
                }
                while (true)
                {
                    await CheckForUpdates();
                    await Task.Delay(CheckServerFrequency);
                }
            });
        }

        private async Task CheckForUpdates()
        {
            try
            {
                // The library also verifies the appcast's own signature when its verifier requires
                // one. This stub reads the appcast with no signature check.
                string appcast = await Http.GetStringAsync(_appCastUrl);
                Configuration.TouchCheckTime();
                string installed = Configuration.InstalledVersion;
                List<AppCastItem> updates = ReadAppCast(appcast)
                    .Where(item => CompareVersions(item.Version, installed) > 0)
                    .OrderByDescending(item => item, Comparer<AppCastItem>.Create((a, b) => CompareVersions(a.Version, b.Version)))
                    .ToList();
                if (updates.Count == 0)
                {
                    WriteLog($"Installed version {installed} is up to date");
                    return;
                }
                if (updates[0].Version == Configuration.SkipThisVersion)
                {
                    WriteLog($"Version {updates[0].Version} is skipped by the user");
                    return;
                }
                CallOnUIThread(() =>
                {
                    IUpdateAvailable window = UIFactory.CreateUpdateAvailableWindow(this, updates);
                    window.UserResponded += OnUserResponded;
                    window.Show(ShowsUIOnMainThread);
                });
            }
            catch (Exception e)
            {
                WriteLog($"Update check with {_appCastUrl} failed: {e.Message}");
            }
        }

        private static IEnumerable<AppCastItem> ReadAppCast(string appcast)
        {
            return XDocument.Parse(appcast).Root.Element("channel").Elements("item")
                .Select(item =>
                {
                    XElement enclosure = item.Element("enclosure");
                    string version = (string)enclosure?.Attribute(SparkleNamespace + "version");
                    return new AppCastItem
                    {
                        Title = (string)item.Element("title"),
                        Version = version,
                        ShortVersion = (string)enclosure?.Attribute(SparkleNamespace + "shortVersionString") ?? version,
                        Description = (string)item.Element("description"),
                        ReleaseNotesLink = (string)item.Element(SparkleNamespace + "releaseNotesLink"),
                        DownloadLink = (string)enclosure?.Attribute("url"),
                        DownloadSignature = (string)enclosure?.Attribute(SparkleNamespace + "edSignature"),
                        UpdateSize = long.TryParse((string)enclosure?.Attribute("length"), out long length) ? length : 0
                    };
                })
                .Where(item => item.Version != null && item.DownloadLink != null);
        }

        /// <summary>Compares dotted versions part by part, numerically where both parts are numbers.</summary>
        private static int CompareVersions(string a, string b)
        {
            string[] left = a.Split('.'), right = b.Split('.');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                string l = i < left.Length ? left[i] : "0", r = i < right.Length ? right[i] : "0";
                int result = int.TryParse(l, out int ln) && int.TryParse(r, out int rn) ? ln.CompareTo(rn) : string.CompareOrdinal(l, r);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        /// <summary>Skip remembers the version; remind me later does nothing until the next check.</summary>
        private void OnUserResponded(object sender, UpdateResponseEventArgs e)
        {
            WriteLog($"User answered {e.Result} for version {e.UpdateItem?.Version}");
            if (e.Result == UpdateAvailableResult.SkipUpdate)
            {
                Configuration.SetVersionToSkip(e.UpdateItem.Version);
            }
            else if (e.Result == UpdateAvailableResult.InstallUpdate)
            {
                AppCastItem item = e.UpdateItem;
                string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(item.DownloadLink).LocalPath));
                IDownloadProgress progress = UIFactory.CreateProgressWindow(this, item);
                progress.DownloadProcessCompleted += (s, args) =>
                {
                    if (args.ShouldInstall)
                    {
                        RunInstaller(path);
                    }
                };
                progress.Show(ShowsUIOnMainThread);
                Task.Run(() => DownloadUpdate(item, path, progress));
            }
        }

        private async Task DownloadUpdate(AppCastItem item, string path, IDownloadProgress progress)
        {
            string error = null;
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? item.UpdateSize;
                    using Stream input = await response.Content.ReadAsStreamAsync();
                    using FileStream output = File.Create(path);
                    byte[] buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        ItemDownloadProgressEventArgs args = new ItemDownloadProgressEventArgs(
                            total > 0 ? (int)(received * 100 / total) : 0, item, received, total);
                        CallOnUIThread(() => progress.OnDownloadProgressChanged(this, args));
                    }
                }
                if (!_signatureVerifier.VerifySignatureOfFile(item.DownloadSignature, path))
                {
                    error = $"The signature of {Path.GetFileName(path)} is not valid";
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            WriteLog(error == null ? $"Downloaded {path}; its signature is valid" : $"Download of {item.DownloadLink} failed: {error}");
            CallOnUIThread(() =>
            {
                progress.FinishedDownloadingFile(error == null);
                if (error != null)
                {
                    progress.DisplayErrorMessage(error);
                    UIFactory.ShowDownloadErrorMessage(this, error, _appCastUrl);
                }
            });
        }

        /// <summary>
        /// Only shell-script installers can run here (a .pkg or .dmg needs macOS); they are run with bash.
        /// </summary>
        private void RunInstaller(string path)
        {
            // Unlike the library, which starts Windows installers and macOS packages itself, this
            // stub sends every extension other than .sh to the unknown-format message.
            if (Path.GetExtension(path) != ".sh")
            {
                UIFactory.ShowUnknownInstallerFormatMessage(this, Path.GetFileName(path));
                return;
            }
            WriteLog($"Running installer {path}");
            Process.Start(new ProcessStartInfo("bash", $"\"{path}\" {CustomInstallerArguments}") { UseShellExecute = false });
            if (RelaunchAfterUpdate)
            {
                UIFactory.Shutdown(this);
            }
        }

        private void CallOnUIThread(Action action)
        {
            if (ShowsUIOnMainThread && _uiContext != null)
            {
                _uiContext.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }

        private static void WriteLog(string message)
        {
            // The library writes its log through its LogWriter property. This stub has no such
            // property and always writes to standard error.
            Console.Error.WriteLine("netsparkle: " + message);
        }
    }
}
