using System.Security.Cryptography;

namespace LanteLin.Core.Quarantine;

/// <summary>
/// Dev/test key source returning a key supplied by the caller.
/// </summary>
/// <remarks>
/// Not for production: a fixed in-memory key defeats the vault.
/// </remarks>
public sealed class StaticQuarantineKeyProvider : IQuarantineKeyProvider
{
    private readonly byte[] _key;

    /// <param name="key">The 32-byte key (copied).</param>
    /// <exception cref="ArgumentException">The key is not 32 bytes.</exception>
    public StaticQuarantineKeyProvider(byte[] key)
    {
        // Same 32-byte rule as the cipher, so a bad key fails when the provider is built, not on
        // first encryption.
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != AesGcmQuarantineCipher.KeySizeBytes)
            throw new ArgumentException(
                $"Key must be {AesGcmQuarantineCipher.KeySizeBytes} bytes.", nameof(key));
        _key = (byte[])key.Clone();
    }

    /// <inheritdoc/>
    public byte[] GetOrCreateKey() => (byte[])_key.Clone();
}

/// <summary>
/// Production key source: a binary file holding the raw 32-byte key, generated
/// on first use. The caller must place the key path under a restrictive ACL
/// so other processes cannot read quarantined bytes.
/// </summary>
public sealed class FileQuarantineKeyProvider : IQuarantineKeyProvider
{
    private readonly string _keyFilePath;
    /// <summary>
    /// The lock serialises check-and-create so two threads in this instance do not each generate
    /// and write a different key.
    /// </summary>
    private readonly object _gate = new();

    /// <param name="keyFilePath">Absolute path of the key file.</param>
    /// <exception cref="ArgumentException">The path is null/empty.</exception>
    public FileQuarantineKeyProvider(string keyFilePath)
    {
        if (string.IsNullOrWhiteSpace(keyFilePath))
            throw new ArgumentException("Key file path is required.", nameof(keyFilePath));
        // The path is fixed as absolute once, so later working-directory changes do not move the
        // key file.
        _keyFilePath = Path.GetFullPath(keyFilePath);
    }

    /// <summary>
    /// Returns the existing 32-byte key, or generates and persists a fresh one.
    /// An existing file of the wrong size is treated as missing and replaced.
    /// </summary>
    public byte[] GetOrCreateKey()
    {
        lock (_gate)
        {
            if (File.Exists(_keyFilePath))
            {
                var existing = File.ReadAllBytes(_keyFilePath);
                // A truncated or oversized file is ignored and overwritten below, which makes
                // blobs encrypted under the old key unreadable.
                if (existing.Length == AesGcmQuarantineCipher.KeySizeBytes)
                    return existing;
            }

            var key = RandomNumberGenerator.GetBytes(AesGcmQuarantineCipher.KeySizeBytes);
            // GetDirectoryName is null or empty for a root path, in which case no folder is
            // created.
            var directory = Path.GetDirectoryName(_keyFilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // The key is written before it is returned, so nothing is encrypted with a key that
            // was never saved; a failed write throws instead.
            File.WriteAllBytes(_keyFilePath, key);
            return key;
        }
    }
}
