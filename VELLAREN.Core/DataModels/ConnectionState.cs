namespace VELLAREN.Core.DataModels
{
    /// <summary>
    /// The states a connection manager reports for one profile's connection.
    /// </summary>
    public enum ConnectionState
    {
        Initial,
        Authenticating,
        Connected,
        ReAuthorizing,
        Disconnecting,
        Disconnected,
        Failed,
        CanceledSAML
    }
}
