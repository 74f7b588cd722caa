// Stand-in for the NetSparkleUpdater library (not served here): the Ed25519 check of downloaded installers (BouncyCastle).
using NetSparkleUpdater.Enums;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers
{
    public class Ed25519Checker
    {
        private readonly Ed25519PublicKeyParameters _publicKey;

        /// <summary>
        /// publicKey is the base64 Ed25519 public key. The app always gives it, so publicKeyFile is not
        /// read; files are always read whole, so readFileBeingVerifiedInChunks changes nothing here.
        /// </summary>
        public Ed25519Checker(SecurityMode mode, string publicKey = null, string publicKeyFile = "NetSparkle_Ed25519.pub", bool readFileBeingVerifiedInChunks = false)
        {
            SecurityMode = mode;
            _publicKey = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey), 0);
        }

        public SecurityMode SecurityMode { get; }

        /// <summary>True when signature (base64) is a valid Ed25519 signature of the file by the public key.</summary>
        public bool VerifySignatureOfFile(string signature, string path)
        {
            if (string.IsNullOrEmpty(signature))
            {
                return false;
            }
            byte[] data = File.ReadAllBytes(path);
            Ed25519Signer signer = new Ed25519Signer();
            signer.Init(false, _publicKey);
            signer.BlockUpdate(data, 0, data.Length);
            try
            {
                return signer.VerifySignature(Convert.FromBase64String(signature));
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
