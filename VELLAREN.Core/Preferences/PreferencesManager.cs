/*
 * Keeps a JSON preferences store in a file under the given data folder and checks its schema
 * version. On load, a missing file is created through ResetPreferencesStore, and an existing one
 * is read through Load. Failures from either path come back as SavePreferencesToFileException or
 * LoadPreferencesFromFileException. The load method logs these, and a schema version newer than
 * this code supports, and reports them through the event rather than throwing. The store field is
 * assigned only after a successful write or read.
 */
using System.Text.Json;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Models;

namespace VELLAREN.Core.Preferences
{
    /// <summary>
    /// Keeps the preferences store in preferences.json in the data folder given to it.
    /// </summary>
    public class PreferencesManager : IPreferencesManager
    {
        /// <summary>
        /// Written into every new store. A stored version above this is reported as unsupported,
        /// and Load rejects a version below 1.
        /// </summary>
        public const int PreferencesSchemaVersion = 1;

        private class PreferencesStore
        {
            public int SchemaVersion { get; set; }
        }

        private readonly string filePath;

        /// <summary>
        /// Raised with the failed write or read exception, or an
        /// UnsupportedPreferencesSchemaVersionException. Handlers run synchronously before the load
        /// method returns.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> FileIOExceptionOrUnsupportedPrefSchemaVersionDetected;

        /// <summary>
        /// Null until a reset or load succeeds. A failed reset or load leaves its previous value in
        /// place.
        /// </summary>
        private PreferencesStore store;

        public PreferencesManager(string dataFolderPath)
        {
            filePath = Path.Combine(dataFolderPath, "preferences.json");
        }

        public void LoadPreferencesStoreAndCheckPreferencesSchemaVersion()
        {
            try
            {
                // A missing file is not an error: a fresh store at the current version is written
                // instead, and a failed write surfaces below as SavePreferencesToFileException.
                if (!File.Exists(filePath))
                {
                    ResetPreferencesStore();
                    return;
                }
                store = Load();
            }
            catch (Exception e) when (e is SavePreferencesToFileException or LoadPreferencesFromFileException)
            {
                Raise(e);
                // Returning here skips the version check, since store may still be null or stale.
                return;
            }

            // Example: a file holding SchemaVersion 2 against PreferencesSchemaVersion 1 is
            // reported, yet store still keeps the loaded value.
            if (store.SchemaVersion > PreferencesSchemaVersion)
            {
                Raise(new UnsupportedPreferencesSchemaVersionException(store.SchemaVersion, PreferencesSchemaVersion));
            }
        }

        public void ResetPreferencesStore()
        {
            var newStore = new PreferencesStore { SchemaVersion = PreferencesSchemaVersion };
            try
            {
                // Creates the data folder and any missing parents before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                File.WriteAllText(filePath, JsonSerializer.Serialize(newStore));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new SavePreferencesToFileException(filePath, e);
            }
            // Assigned only after the write succeeds, so a failed reset leaves the old store in
            // memory.
            store = newStore;
        }

        private PreferencesStore Load()
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<PreferencesStore>(File.ReadAllText(filePath));
                // A JSON literal null is rejected. So is an object without SchemaVersion, which
                // then defaults to 0.
                if (loaded == null || loaded.SchemaVersion < 1)
                {
                    throw new LoadPreferencesFromFileException($"{filePath} holds no preferences schema version");
                }
                return loaded;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                // The exception thrown just above is not in this filter, so it leaves unwrapped.
                // Only I/O, access and JSON errors are wrapped here, with their message added.
                throw new LoadPreferencesFromFileException($"Cannot read preferences from {filePath}: {e.Message}", e);
            }
        }

        private void Raise(Exception e)
        {
            // Logs before notifying, so the problem is recorded even when no handler is attached.
            Log.Error("Preferences store problem", e);
            FileIOExceptionOrUnsupportedPrefSchemaVersionDetected?.Invoke(this, new ExceptionEventArgs(e));
        }
    }
}
