/*
 * Checks a Base64 Ed25519 signature over a message against a raw 32-byte public key with
 * BouncyCastle, returning false instead of throwing on any failure.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LanteLin.Core.Common;

public static class Ed25519Signatures
{
    public static bool Verify(byte[] message, string signatureBase64, byte[] publicKey)
    {
        if (message == null || string.IsNullOrEmpty(signatureBase64) || publicKey == null || publicKey.Length != 32)
            return false;

        byte[] signature;
        // Malformed Base64 counts as a failed check.
        try   { signature = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }

        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch
        {
            // Any library exception also reads as not verified.
            return false;
        }
    }
}
