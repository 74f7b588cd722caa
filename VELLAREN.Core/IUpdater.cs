namespace VELLAREN.Core
{
    /// <summary>
    /// Checks for new versions of the app and offers them to the user.
    /// </summary>
    public interface IUpdater
    {
        void StartUpdateChecks();
    }
}
