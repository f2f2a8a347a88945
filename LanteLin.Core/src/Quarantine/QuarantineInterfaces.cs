/*
 * Declares the quarantine contracts: a service and a control-pipe command handler on top, and
 * beneath them a vault store for blob paths, a file mover, a metadata store, a cipher, a key
 * provider and a directory hardener. EncryptingQuarantineFileMover, FileSystemQuarantineStore and
 * JsonQuarantineMetadataStore implement the mover, the vault store and the metadata store. The
 * mover uses the cipher and the vault store, while the metadata store works on its own folder.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Quarantine;

/// <summary>Records detections and moves, restores and deletes quarantined files.</summary>
public interface IQuarantineService
{
    Task<QuarantineItem> RecordDetectionAsync(QuarantineCandidate candidate, CancellationToken cancellationToken);
    Task<QuarantineActionResult> QuarantineAsync(string id, CancellationToken cancellationToken);
    Task<IReadOnlyList<QuarantineItem>> ListAsync(CancellationToken cancellationToken);
    Task<QuarantineItem?> GetAsync(string id, CancellationToken cancellationToken);
    Task<QuarantineActionResult> RestoreAsync(string id, bool overwrite, CancellationToken cancellationToken);
    /// <summary>
    /// Same as the overload above plus a nullable alternatePath.
    /// </summary>
    Task<QuarantineActionResult> RestoreAsync(string id, bool overwrite, string? alternatePath, CancellationToken cancellationToken);
    Task<QuarantineActionResult> DeleteAsync(string id, CancellationToken cancellationToken);
}

/// <summary>Quarantine commands of the control pipe.</summary>
public interface IQuarantineCommandHandler
{
    Task<ListQuarantineResponse> ListAsync(ListQuarantineRequest request, CancellationToken cancellationToken);
    Task<GetQuarantineItemResponse> GetAsync(GetQuarantineItemRequest request, CancellationToken cancellationToken);
    Task<RestoreQuarantineResponse> RestoreAsync(RestoreQuarantineRequest request, CancellationToken cancellationToken);
    Task<DeleteQuarantineResponse> DeleteAsync(DeleteQuarantineRequest request, CancellationToken cancellationToken);
    Task<QuarantineNowResponse> QuarantineNowAsync(QuarantineNowRequest request, CancellationToken cancellationToken);
}

/// <summary>The vault folder that holds the encrypted blobs.</summary>
public interface IQuarantineStore
{
    string Root { get; }
    /// <summary>
    /// In FileSystemQuarantineStore this creates the vault folder, and
    /// EncryptingQuarantineFileMover calls it before every move.
    /// </summary>
    void EnsureInitialized();
    /// <summary>
    /// In FileSystemQuarantineStore the id goes through QuarantineId.Validate before the vault path
    /// is built.
    /// </summary>
    string GetBlobPath(string id);
}

/// <summary>Moves files into the vault and back out.</summary>
public interface IQuarantineFileMover
{
    Task MoveIntoQuarantineAsync(string sourcePath, string blobPath, CancellationToken cancellationToken);
    /// <summary>
    /// In EncryptingQuarantineFileMover a null or empty expectedSha256 skips the content check, a
    /// mismatch throws CryptographicException, and an existing destination without overwrite throws
    /// IOException.
    /// </summary>
    Task RestoreAsync(string blobPath, string destinationPath, bool overwrite, string? expectedSha256, CancellationToken cancellationToken);
    Task DeleteAsync(string blobPath, CancellationToken cancellationToken);
}

/// <summary>Persists the quarantine records.</summary>
public interface IQuarantineMetadataStore
{
    Task<IReadOnlyList<QuarantineItem>> ListAsync(CancellationToken cancellationToken);
    Task<QuarantineItem?> GetAsync(string id, CancellationToken cancellationToken);
    Task SaveAsync(QuarantineItem item, CancellationToken cancellationToken);
    Task DeleteAsync(string id, CancellationToken cancellationToken);
}

/// <summary>Encrypts and decrypts quarantine blobs.</summary>
public interface IQuarantineCipher
{
    string SchemeId { get; }
    byte[] Encrypt(ReadOnlySpan<byte> plaintext);
    /// <summary>
    /// EncryptingQuarantineFileMover passes this the bytes that Encrypt produced and it wrote to
    /// the blob file.
    /// </summary>
    byte[] Decrypt(ReadOnlySpan<byte> blob);
}

/// <summary>Supplies the quarantine key, creating it on first use.</summary>
public interface IQuarantineKeyProvider
{
    byte[] GetOrCreateKey();
}

/// <summary>Restricts access to the quarantine folder.</summary>
public interface IQuarantineDirectoryHardener
{
    QuarantineHardeningResult Harden(string directory);
}
