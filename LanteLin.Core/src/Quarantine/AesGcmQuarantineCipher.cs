using System.Security.Cryptography;

namespace LanteLin.Core.Quarantine;

/// <summary>
/// Authenticated encryption for quarantine blobs using AES-GCM-256; only holders
/// of the key can read the original bytes.
/// </summary>
/// <remarks>
/// <para>Blob layout (self-delimiting): magic "VGQ1" | nonce(12) | tag(16) | ciphertext.</para>
/// <para>The key is 32 bytes; the caller's <see cref="IQuarantineKeyProvider"/>
/// owns where it lives.</para>
/// </remarks>
public sealed class AesGcmQuarantineCipher : IQuarantineCipher
{
    /// <summary>The 32-byte key size this cipher requires.</summary>
    public const int KeySizeBytes = 32;

    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Magic = "VGQ1"u8.ToArray();

    private readonly byte[] _key;

    /// <param name="key">The 32-byte AES-256 key (copied; the caller keeps its own instance).</param>
    /// <exception cref="ArgumentException">The key is not 32 bytes.</exception>
    public AesGcmQuarantineCipher(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != KeySizeBytes)
            throw new ArgumentException($"Key must be {KeySizeBytes} bytes.", nameof(key));
        // A private copy means later changes to the caller's array cannot swap the key under this
        // cipher.
        _key = (byte[])key.Clone();
    }

    /// <inheritdoc/>
    public string SchemeId => "aesgcm-256-v1";

    /// <inheritdoc/>
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        // Each blob gets a fresh random nonce; reusing a nonce under the same AES-GCM key breaks
        // confidentiality and authenticity.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // GCM is a stream mode, so ciphertext length equals plaintext length; an empty file gives
        // a 32-byte blob of header only.
        var cipherBytes = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        // GCM with a 16-byte tag.
        using (var aes = new AesGcm(_key, TagSize))
        {
            aes.Encrypt(nonce, plaintext, cipherBytes, tag);
        }

        // Total length is 4 + 12 + 16 + n, e.g. 1000 plaintext bytes give a 1032-byte blob.
        var blob = new byte[Magic.Length + NonceSize + TagSize + cipherBytes.Length];
        var offset = 0;
        Magic.CopyTo(blob, offset); offset += Magic.Length;
        nonce.CopyTo(blob, offset); offset += NonceSize;
        tag.CopyTo(blob, offset); offset += TagSize;
        cipherBytes.CopyTo(blob, offset);

        return blob;
    }

    /// <inheritdoc/>
    public byte[] Decrypt(ReadOnlySpan<byte> blob)
    {
        var headerLength = Magic.Length + NonceSize + TagSize;
        // Anything under 32 bytes cannot hold magic, nonce and tag, so it is refused before
        // slicing.
        if (blob.Length < headerLength)
            throw new CryptographicException("Quarantine blob is too short or corrupted.");
        // A magic check separates foreign or older-format files from tampered ones, which fail on
        // the tag instead.
        if (!blob[..Magic.Length].SequenceEqual(Magic))
            throw new CryptographicException("Quarantine blob header is invalid.");

        var nonce = blob.Slice(Magic.Length, NonceSize);
        var tag = blob.Slice(Magic.Length + NonceSize, TagSize);
        // The rest after the header is ciphertext and may be empty.
        var cipherBytes = blob[headerLength..];
        var plainBytes = new byte[cipherBytes.Length];

        using var aes = new AesGcm(_key, TagSize);
        // Throws AuthenticationTagMismatchException on a wrong key or tampered
        // ciphertext — callers must treat that as a decrypt failure, never data.
        aes.Decrypt(nonce, cipherBytes, tag, plainBytes);
        return plainBytes;
    }
}
