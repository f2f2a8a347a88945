/*
 * Keeps quarantined content encrypted by the injected cipher, at paths the caller supplies; the
 * store is only asked to create the vault before a move. Both directions write a temporary file
 * first and rename it into place, so a half-written blob or restored file is not left under the
 * final name. The original file is deleted only after its blob is in place, and the blob only
 * after the restored file is in place.
 */
using System.Security.Cryptography;

namespace LanteLin.Core.Quarantine;

/// <summary>
/// Moves a file into the vault encrypted (read, encrypt, write the blob, delete the original) and
/// restores it (decrypt, check the SHA-256 recorded at detection, write a <c>.vgrestore-</c> temp
/// file beside the destination, then move it into place).
/// </summary>
public sealed class EncryptingQuarantineFileMover : IQuarantineFileMover
{
    private readonly IQuarantineStore _store;
    private readonly IQuarantineCipher _cipher;

    public EncryptingQuarantineFileMover(IQuarantineStore store, IQuarantineCipher cipher)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _cipher = cipher ?? throw new ArgumentNullException(nameof(cipher));
    }

    public async Task MoveIntoQuarantineAsync(string sourcePath, string blobPath, CancellationToken cancellationToken)
    {
        // Creates the vault folder before the blob is written into it.
        _store.EnsureInitialized();
        var plain = await File.ReadAllBytesAsync(sourcePath, cancellationToken).ConfigureAwait(false);
        var blob = _cipher.Encrypt(plain);
        var temp = blobPath + ".tmp";
        await File.WriteAllBytesAsync(temp, blob, cancellationToken).ConfigureAwait(false);
        // Replaces any blob already at this path.
        File.Move(temp, blobPath, overwrite: true);
        File.Delete(sourcePath);
    }

    public async Task RestoreAsync(string blobPath, string destinationPath, bool overwrite, string? expectedSha256, CancellationToken cancellationToken)
    {
        var plain = _cipher.Decrypt(await File.ReadAllBytesAsync(blobPath, cancellationToken).ConfigureAwait(false));
        // The stored hash is upper-case hex; any case matches.
        if (!string.IsNullOrEmpty(expectedSha256)
            && !string.Equals(Convert.ToHexString(SHA256.HashData(plain)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The restored content does not match the hash recorded at detection.");
        // Runs after the hash check, so a blob whose content does not match fails with
        // CryptographicException even when the destination exists.
        if (File.Exists(destinationPath) && !overwrite)
            throw new IOException($"A file already exists at '{destinationPath}'.");

        // The full path resolves a relative destination, and its missing parent folders are
        // created.
        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // The 32-hex-digit random suffix keeps concurrent restores to the same destination from
        // sharing a temp file.
        var temp = Path.Combine(directory ?? string.Empty, Path.GetFileName(destinationPath) + ".vgrestore-" + Guid.NewGuid().ToString("N"));
        await File.WriteAllBytesAsync(temp, plain, cancellationToken).ConfigureAwait(false);
        File.Move(temp, destinationPath, overwrite);
        File.Delete(blobPath);
    }

    public Task DeleteAsync(string blobPath, CancellationToken cancellationToken)
    {
        // Deletes synchronously and returns an already completed task.
        File.Delete(blobPath);
        return Task.CompletedTask;
    }
}
