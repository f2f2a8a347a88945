using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanteLin.Ipc.Client.Vault;

// At-rest crypto for the password vault. Master key is PBKDF2-HMAC-SHA256 over the
// user's master password; the vault body is encrypted with AES-256-GCM, and the
// JSON-serialized header is bound into the AEAD as additional authenticated data (AAD)
// to resist tampering with the KDF parameters or envelope metadata.
public static class VaultCrypto
{
    // Fixed parameters of the on-disk format.
    public const int KeyBytes = 32;
    /// <summary>
    /// Changing any of these constants alters the on-disk format and makes existing vaults
    /// unreadable.
    /// </summary>
    public const int SaltBytes = 16;
    public const int NonceBytes = 12;
    public const int TagBytes = 16;
    /// <summary>
    /// Iterations used for new vaults; existing vaults use the count stored in their header.
    /// </summary>
    public const int DefaultIterations = 600_000;
    public const string KdfId = "pbkdf2-sha256";
    public const string CipherId = "aes-256-gcm";
    public const int FormatVersion = 1;

    /// <summary>
    /// Uses the cryptographic RNG, suitable for salts and nonces.
    /// </summary>
    public static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        RandomNumberGenerator.Fill(b);
        return b;
    }

    // key = PBKDF2-HMAC-SHA256(password, salt, iterations) -> KeyBytes (32)
    public static byte[] DeriveKey(string masterPassword, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(masterPassword ?? string.Empty),
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            KeyBytes);

    // Headers are serialized with default (non-indented) options; the AAD is the UTF-8
    // bytes of that JSON.
    public static byte[] HeaderAad(VaultHeader header)
        => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(header, HeaderJson));

    /// <summary>
    /// Default options must stay unchanged: any change to property naming, ordering or whitespace
    /// changes the AAD and makes every existing vault fail authentication.
    /// </summary>
    private static readonly JsonSerializerOptions HeaderJson = new();

    // Returns (ciphertext, 16-byte tag). We bind the serialized header JSON as AAD.
    public static (byte[] Ciphertext, byte[] Tag) Seal(
        byte[] plaintext,
        byte[] key,
        byte[] nonce,
        VaultHeader header)
    {
        // GCM is a stream mode, so ciphertext length equals plaintext length.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagBytes];
        // Key must be exactly 32 bytes for AES-256; AesGcm rejects other sizes.
        using var gcm = new AesGcm(key, TagBytes);
        // A nonce must never be reused with the same key; callers pass a fresh one per seal.
        gcm.Encrypt(nonce, plaintext, ciphertext, tag, HeaderAad(header));
        return (ciphertext, tag);
    }

    // Throws CryptographicException if the tag does not verify (wrong password or
    // tampered envelope). AAD verification depends on the caller supplying the same
    // header that was originally bound.
    public static byte[] Open(
        byte[] ciphertext,
        byte[] tag,
        byte[] key,
        byte[] nonce,
        VaultHeader header)
    {
        // Buffer matches ciphertext length; it is filled only when the tag verifies.
        var plaintext = new byte[ciphertext.Length];
        using var gcm = new AesGcm(key, TagBytes);
        // Decrypt throws AuthenticationTagMismatchException (a CryptographicException)
        // whenever the computed tag does not match the supplied tag. That is the
        // "wrong password" OR "tampered with" signal the caller must surface uniformly;
        // we do NOT catch this here so it propagates unchanged to whoever called Open.
        gcm.Decrypt(nonce, ciphertext, tag, plaintext, HeaderAad(header));
        return plaintext;
    }
}
