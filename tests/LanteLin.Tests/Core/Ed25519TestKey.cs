/*
 * Generates a fresh Ed25519 key pair with BouncyCastle on construction and exposes the encoded
 * public key for verifiers. Messages are signed with the private key, which stays inside the
 * instance.
 */
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace LanteLin.Tests.Core;

/// <summary>A throw-away Ed25519 key pair for signing test documents.</summary>
internal sealed class Ed25519TestKey
{
    private readonly Ed25519PrivateKeyParameters _private;

    public Ed25519TestKey()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        _private = (Ed25519PrivateKeyParameters)pair.Private;
        PublicKey = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
    }

    public byte[] PublicKey { get; }

    /// <summary>
    /// Creates a new signer for each call, initialises it for signing, feeds in the whole message
    /// and returns the signature.
    /// </summary>
    public byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _private);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }
}
