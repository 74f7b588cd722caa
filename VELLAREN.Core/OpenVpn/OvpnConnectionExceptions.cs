/*
 * These types carry only a message, except OvpnPortTakenException, which can also carry an inner
 * exception, and AuthFailureException, which adds CustomerFacingMessage. In the connection manager
 * they reach listeners as the Exception of a Disconnected or Failed ConnectionStateEvent rather
 * than being thrown to the caller of Connect.
 */
namespace VELLAREN.Core.OpenVpn
{
    // Why an OpenVPN connection could not start or ended; the UI picks its message by type.

    public class OvpnProcessFailedToStartException(string message) : Exception(message);

    public class OvpnExecutableNotFoundException(string message) : Exception(message);

    public class OvpnConfigurationNotFoundException(string message) : Exception(message);

    public class OvpnProcessStillRunningException(string message) : Exception(message);

    public class OvpnManagementPasswordNotFoundException(string message) : Exception(message);

    public class OvpnProcessDiedException(string message) : Exception(message);

    /// <summary>
    /// The inner exception is the SocketException when no loopback port could be bound, and null
    /// when openvpn's own log reported the port in use.
    /// </summary>
    public class OvpnPortTakenException(string message, Exception? innerException = null) : Exception(message, innerException);

    public class OvpnManagementCommunicationException(string message) : Exception(message);

    public class OvpnTlsHandshakeException(string message) : Exception(message);

    /// <summary>The server rejected the credentials; the message is the server's reason or the incorrect-password text.</summary>
    public class AuthFailureException(string customerFacingMessage) : Exception(customerFacingMessage)
    {
        /// <summary>
        /// Holds the same text as Message, given a name the UI can use.
        /// </summary>
        public string CustomerFacingMessage { get; } = customerFacingMessage;
    }

    public class InactivityTimeoutException(string message) : Exception(message);

    public class MacDnsException(string message) : Exception(message);

    public class ServerIpTamperedException(string message) : Exception(message);

    public class ServerPushedHaltException(string message) : Exception(message);

    public class LocalNetworkCidrsChangedException(string message) : Exception(message);

    public class OsxSecCodeValidationFailedException(string message) : Exception(message);
}
