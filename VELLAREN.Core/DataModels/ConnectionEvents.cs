namespace VELLAREN.Core.DataModels
{
    public class ConnectionStateEvent : EventArgs
    {
        public ConnectionStateEvent(ConnectionState connectionState, Exception? exception = null)
        {
            ConnectionState = connectionState;
            Exception = exception;
        }

        public ConnectionState ConnectionState { get; }
        public Exception? Exception { get; }

        public override string ToString() => $"{ConnectionState} {Exception?.GetType().Name}";
    }

    public class BannerMessageEvent : EventArgs
    {
        public BannerMessageEvent(string? bannerMessage, Exception? exception = null)
        {
            BannerMessage = bannerMessage;
            Exception = exception;
        }

        public string? BannerMessage { get; }
        public Exception? Exception { get; }
    }

    public class NonFatalErrorEvent : EventArgs
    {
        public NonFatalErrorEvent(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// What the connection manager asks of the login window: a challenge field or none.
    /// </summary>
    public class CredentialRequestArgs
    {
        public bool ShouldChallenge { get; set; }
        public string ChallengeText { get; set; } = "";
        public string ChallengeEcho { get; set; } = "";
    }

    public class Credentials
    {
        public Credentials(string username, string password, string? challengeResponse)
        {
            Username = username;
            Password = password;
            ChallengeResponse = challengeResponse;
        }

        public string Username { get; }
        public string Password { get; }
        public string? ChallengeResponse { get; }
    }

    public class ConnectionMetadata
    {
        public bool IsLocalNetworkBlocked { get; set; }
        public string LocalNetworkCidrString { get; set; } = "";
        public bool OvpnStartedWithNoLanCidrsFlag { get; set; }
    }
}
