/*
 * Event argument and data types passed between the connection manager, the login window and other
 * listeners. State, banner and error events each carry an optional or required exception as the
 * reason. A credential request pairs a TaskCompletionSource that the listener completes with
 * Credentials and the CredentialRequestArgs saying whether to show a challenge field.
 */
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

        /// <summary>
        /// The exception part is only the type name; with no exception the text ends in a space,
        /// for example "Connected ".
        /// </summary>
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
        /// <summary>
        /// The manager sets this for a static challenge or a pending dynamic one; with it false the
        /// text and echo fields keep their empty defaults.
        /// </summary>
        public bool ShouldChallenge { get; set; }
        public string ChallengeText { get; set; } = "";
        /// <summary>
        /// Set by the manager to "1" or "0" from the challenge flags, as a string rather than a
        /// bool.
        /// </summary>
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
        /// <summary>
        /// Null when the login window asked no challenge; the manager then sends an empty response
        /// for a static challenge.
        /// </summary>
        public string? ChallengeResponse { get; }
    }

    /// <summary>
    /// The manager clears this at each Connect and creates a fresh instance with default values
    /// each time the tunnel reaches CONNECTED.
    /// </summary>
    public class ConnectionMetadata
    {
        public bool IsLocalNetworkBlocked { get; set; }
        public string LocalNetworkCidrString { get; set; } = "";
        public bool OvpnStartedWithNoLanCidrsFlag { get; set; }
    }

    /// <summary>
    /// A credential request for the login window: the task to complete, what to ask, and the
    /// profile's state when the attempt began.
    /// </summary>
    public class GetCredentialEvent : EventArgs
    {
        public GetCredentialEvent(TaskCompletionSource<Credentials> taskToExecute, CredentialRequestArgs taskArgs, ConnectionState connectionState)
        {
            TaskToExecute = taskToExecute;
            TaskArgs = taskArgs;
            ConnectionState = connectionState;
        }

        /// <summary>
        /// The login window completes this with the entered Credentials; cancelling it makes the
        /// manager end the attempt as Disconnected.
        /// </summary>
        public TaskCompletionSource<Credentials> TaskToExecute { get; }
        public CredentialRequestArgs TaskArgs { get; }
        public ConnectionState ConnectionState { get; }
    }

    public class ErrorAlertEvent : EventArgs
    {
        public ErrorAlertEvent(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }

    public class BannerAppearEvent : EventArgs
    {
        public BannerAppearEvent(string complianceMessage)
        {
            ComplianceMessage = complianceMessage;
        }

        public string ComplianceMessage { get; }
    }
}
