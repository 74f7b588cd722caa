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

        Task Connect(Action<TaskCompletionSource<Credentials>, CredentialRequestArgs> requestCredentials, int timeout);
        Task Disconnect();
        Task CancelConnection();
        void BeginConnectionDetails();
        void EndConnectionDetails();
    }
}
