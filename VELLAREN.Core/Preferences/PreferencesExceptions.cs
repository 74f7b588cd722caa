namespace VELLAREN.Core.Preferences
{
    /// <summary>The preferences file could not be read or its content is not a valid store.</summary>
    public class LoadPreferencesFromFileException : Exception
    {
        public LoadPreferencesFromFileException(string message, Exception? innerException = null) : base(message, innerException) { }
    }

    /// <summary>The preferences could not be written to <see cref="FilePath"/>.</summary>
    public class SavePreferencesToFileException : Exception
    {
        public string FilePath { get; }

        public SavePreferencesToFileException(string filePath, Exception? innerException = null)
            : base($"Cannot save preferences to {filePath}", innerException)
        {
            FilePath = filePath;
        }
    }

    /// <summary>The preferences file was written by a newer version with a schema this one does not know.</summary>
    public class UnsupportedPreferencesSchemaVersionException : Exception
    {
        public UnsupportedPreferencesSchemaVersionException(int fileSchemaVersion, int supportedSchemaVersion)
            : base($"Preferences schema version {fileSchemaVersion} is newer than the supported version {supportedSchemaVersion}") { }
    }
}
