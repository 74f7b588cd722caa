using VELLAREN.Core.DataModels;

namespace VELLAREN.Core
{
    /// <summary>
    /// Drives one profile's VPN connection. Resolved per profile in a child scope.
    /// </summary>
    public interface IConnectionManager
    {
        event EventHandler<ConnectionStateEvent> StateHandler;
        event EventHandler<BannerMessageEvent> BannerMessageHandler;
        event EventHandler<NonFatalErrorEvent> NonFatalErrorHandler;

        /// <summary>The last state event raised (Disconnected before any connect).</summary>
        ConnectionStateEvent ConnectionStateEvent { get; }
        ConnectionMetadata? ConnectionMetadata { get; }
        Action<string>? DetailsHandler { get; set; }
        /// <summary>Bytes received and sent through the tunnel in the current or last connection.</summary>
        long BytesIn { get; }
        long BytesOut { get; }

        /// <summary>
        /// Starts a connection, asking for credentials through requestCredentials; timeout is the time in
        /// ms the VPN process gets to open its control interface.
        /// </summary>
        Task Connect(Action<TaskCompletionSource<Credentials>, CredentialRequestArgs> requestCredentials, int timeout);
        Task Disconnect();
        Task CancelConnection();
        void BeginConnectionDetails();
        void EndConnectionDetails();
    }
}
