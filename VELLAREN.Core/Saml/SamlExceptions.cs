/*
 * Declares the exception types raised by the SAML sign-in flow. Each carries only a message,
 * except the one for an overlong assertion, which also keeps the length.
 */
namespace VELLAREN.Core.Saml
{
    // Failures of the SAML (federated) sign-in flow that the UI tells apart.

    public class InvalidClientDenyMessageException(string message) : Exception(message);

    public class InvalidSamlUrlException(string message) : Exception(message);

    /// <summary>
    /// The length is exposed as a property so callers need not parse the message. For 70000 it
    /// gives "SAML assertion of 70000 characters is too long" and SAMLAssertionLength 70000.
    /// </summary>
    public class SAMLAssertionTooLongException(int samlAssertionLength) : Exception($"SAML assertion of {samlAssertionLength} characters is too long")
    {
        public int SAMLAssertionLength { get; } = samlAssertionLength;
    }

    public class SamlSessionTimedOutException(string message) : Exception(message);

    public class AcsNoPortAvailableException(string message) : Exception(message);

    public class ACSServiceException(string message) : Exception(message);

    public class UnableToStartBrowserException(string message) : Exception(message);

    public class SamlAssertionNotFoundException(string message) : Exception(message);

    public class DoubleLoginException(string message) : Exception(message);

    public class DoubleStartFlowException(string message) : Exception(message);

    public class SamlManagerAlreadyInUseException(string message) : Exception(message);

    public class SamlLoginFailedException(string message) : Exception(message);
}
