// Stand-in for the NetSparkleUpdater library (not served here): the updater's settings kept in a JSON file.
using System.Text.Json;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.Configurations
{
    /// <summary>
    /// The installed version (from the assembly accessor) and, kept in the JSON file at the save path,
    /// the version the user chose to skip and the time of the last check.
    /// </summary>
    public class JSONConfiguration
    {
        private readonly string _savePath;

        public JSONConfiguration(IAssemblyAccessor assemblyAccessor, string savePath)
        {
            AssemblyAccessor = assemblyAccessor;
            _savePath = savePath;
            try
            {
                SavedSettings saved = JsonSerializer.Deserialize<SavedSettings>(File.ReadAllText(savePath));
                SkipThisVersion = saved?.SkipThisVersion ?? "";
                LastCheckTime = saved?.LastCheckTime ?? DateTime.MinValue;
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                // No file yet, or an unreadable one: start with nothing skipped and no check made.
            }
        }

        public IAssemblyAccessor AssemblyAccessor { get; }
        public string InstalledVersion => AssemblyAccessor.AssemblyVersion;
        public string SkipThisVersion { get; private set; } = "";
        public DateTime LastCheckTime { get; private set; } = DateTime.MinValue;

        public void SetVersionToSkip(string version)
        {
            SkipThisVersion = version;
            Save();
        }

        public void TouchCheckTime()
        {
            LastCheckTime = DateTime.UtcNow;
            Save();
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_savePath)));
            File.WriteAllText(_savePath, JsonSerializer.Serialize(new SavedSettings(SkipThisVersion, LastCheckTime)));
        }

        private record SavedSettings(string SkipThisVersion, DateTime LastCheckTime);
    }
}
