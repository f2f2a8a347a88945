using System;

namespace LanteLin.Ipc.Client.Vault;

// Value DTOs for the encrypted password vault's on-disk format and serialization
// contract. These are plain records (no crypto, no I/O).

// One stored credential.
public sealed record VaultEntry(
    string Id,
    string Title,
    string Username,
    string Secret,
    string Url,
    string Notes,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ModifiedUtc);

// The KDF / cipher parameters stored with the ciphertext.
public sealed record VaultHeader(
    int FormatVersion,
    string Kdf,              // identifies the KDF, e.g. "pbkdf2-sha256"
    string KdfSalt,          // base64 of the PBKDF2 salt
    int KdfIterations,       // PBKDF2 iteration count
    string Cipher,           // identifies the AEAD, e.g. "aes-256-gcm"
    string Nonce);           // base64 of the AES-GCM nonce

// The whole encrypted vault as it is stored.
// Ciphertext and Tag are base64-encoded.
public sealed record VaultFileEnvelope(
    VaultHeader Header,
    string Ciphertext,       // base64 of AES-GCM ciphertext
    string Tag);             // base64 of the GCM authentication tag
