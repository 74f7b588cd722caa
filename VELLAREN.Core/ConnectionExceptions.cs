/*
 * Exception types for connection handling; ConnectionCoordinator throws
 * MaxConnectionRegisteredException when a new manager would pass its limit of five.
 */
namespace VELLAREN.Core
{
    /// <summary>More connections than the coordinator allows at once.</summary>
    public class MaxConnectionRegisteredException(int maxConnections)
        : Exception($"At most {maxConnections} connections can be registered at the same time");

    /// <summary>
    /// Keeps the conflicting profile's name and address family as properties, so a handler need not
    /// parse them out of the message.
    /// </summary>
    public class ConflictingRouteException(string conflitingProfileName, string addressFamily)
        : Exception($"A route conflicts with the connected profile {conflitingProfileName} ({addressFamily})")
    {
        public string ConflitingProfileName { get; } = conflitingProfileName;
        public string AddressFamily { get; } = addressFamily;
    }

    /// <summary>
    /// Takes its whole message from the caller.
    /// </summary>
    public class AddConnectionManagerException(string message) : Exception(message);

    /// <summary>BeginConnectionDetails was called while details are already being reported.</summary>
    public class ConnectionDetailsAlreadyReportingException() : Exception("Connection details are already being reported");
}
