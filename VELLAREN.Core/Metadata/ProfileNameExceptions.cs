namespace VELLAREN.Core.Metadata
{
    /// <summary>The profile name is longer than <see cref="MaxProfileNameLen"/>.</summary>
    public class ProfileNameTooLongException : Exception
    {
        public ProfileNameTooLongException(int maxProfileNameLen)
            : base($"Profile name is longer than {maxProfileNameLen} characters")
        {
            MaxProfileNameLen = maxProfileNameLen;
        }

        public int MaxProfileNameLen { get; }
    }

    /// <summary>The profile name holds characters other than letters, digits, spaces and -_.()</summary>
    public class ProfileNameValidationException : Exception
    {
        public ProfileNameValidationException(string profileName)
            : base($"Profile name \"{profileName}\" may only hold letters, digits, spaces and -_.()") { }
    }

    /// <summary>A stored profile already has this name (ignoring case).</summary>
    public class DisplayNameTakenException : Exception
    {
        public DisplayNameTakenException(string profileName)
            : base($"A profile named \"{profileName}\" already exists") { }
    }
}
