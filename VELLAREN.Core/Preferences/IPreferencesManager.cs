using VELLAREN.Core.Models;

namespace VELLAREN.Core.Preferences
{
    /// <summary>
    /// The preferences store: a JSON file with a schema version in the app data folder.
    /// </summary>
    public interface IPreferencesManager
    {
        /// <summary>
        /// Raised with a <see cref="LoadPreferencesFromFileException"/>, <see cref="SavePreferencesToFileException"/>
        /// or <see cref="UnsupportedPreferencesSchemaVersionException"/> met while loading.
        /// </summary>
        event EventHandler<ExceptionEventArgs> FileIOExceptionOrUnsupportedPrefSchemaVersionDetected;

        /// <summary>Loads the store, creating the file when missing, and checks its schema version.</summary>
        void LoadPreferencesStoreAndCheckPreferencesSchemaVersion();

        /// <summary>Replaces the file with a new default store; throws <see cref="SavePreferencesToFileException"/>.</summary>
        void ResetPreferencesStore();
    }
}
