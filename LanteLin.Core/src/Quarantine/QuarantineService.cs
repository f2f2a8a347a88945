/*
 * Keeps a record for each detected threat in a metadata store and moves flagged files into blob
 * storage, with restore and delete. A detection first reuses a live record on the same path;
 * otherwise it saves a new Detected record and, with auto-quarantine on, moves the file at once. A
 * move goes through Quarantining to Quarantined, or to RestoreFailed on any error. A restore sets
 * Restored and clears the blob path. The auto-quarantine flag is the only mutable state and can
 * change while calls run.
 */
namespace LanteLin.Core.Quarantine;

public sealed class QuarantineService : IQuarantineService
{
    private readonly IQuarantineStore _store;
    private readonly IQuarantineFileMover _mover;
    private readonly IQuarantineMetadataStore _metadata;

    /// <summary>
    /// Seeded from options and switched by SetAutoQuarantine; volatile, so a change made on one
    /// thread is read by detections on other threads without a lock.
    /// </summary>
    private volatile bool _autoQuarantine;

    public QuarantineService(
        IQuarantineStore store,
        IQuarantineFileMover mover,
        IQuarantineMetadataStore metadata,
        QuarantineOptions options)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _mover = mover ?? throw new ArgumentNullException(nameof(mover));
        _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        ArgumentNullException.ThrowIfNull(options);
        _autoQuarantine = options.AutoQuarantine;
        _store.EnsureInitialized();
    }

    public void SetAutoQuarantine(bool enabled) => _autoQuarantine = enabled;

    /// <summary>
    /// Statuses that count as an open record for a path. A status outside these four, such as
    /// Restored, is ignored by the duplicate check, so detecting a restored file again creates a
    /// new record with a new id.
    /// </summary>
    private static bool IsLive(LanteLin.Contracts.QuarantineStatus s) =>
        s is LanteLin.Contracts.QuarantineStatus.Quarantined
                or LanteLin.Contracts.QuarantineStatus.Detected
                or LanteLin.Contracts.QuarantineStatus.RestoreFailed
                or LanteLin.Contracts.QuarantineStatus.Quarantining;

    public async Task<LanteLin.Contracts.QuarantineItem> RecordDetectionAsync(
        QuarantineCandidate candidate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        // The duplicate check runs only for a non-empty path. It loads every record and compares
        // paths ignoring case, so a file reported twice keeps a single record.
        if (!string.IsNullOrEmpty(candidate.OriginalPath))
        {
            var existing = (await _metadata.ListAsync(cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(i => IsLive(i.Status)
                    && string.Equals(i.OriginalPath, candidate.OriginalPath, StringComparison.OrdinalIgnoreCase));

            if (existing is not null)
            {
                // Only Detected and RestoreFailed records are retried, and only when
                // auto-quarantine is on, the path passes the source policy and the file still
                // exists; a Quarantining or Quarantined record is returned unchanged. The record
                // is then read again, so the caller sees Quarantined or RestoreFailed.
                if (_autoQuarantine
                    && existing.Status is LanteLin.Contracts.QuarantineStatus.Detected
                        or LanteLin.Contracts.QuarantineStatus.RestoreFailed
                    && QuarantineSourcePolicy.IsSafeToQuarantine(existing.OriginalPath, out _)
                    && File.Exists(existing.OriginalPath))
                {
                    await QuarantineAsync(existing.Id, cancellationToken).ConfigureAwait(false);
                    return await _metadata.GetAsync(existing.Id, cancellationToken).ConfigureAwait(false)
                        ?? existing;
                }

                return existing;
            }
        }

        var id = QuarantineId.New();

        var fileName = string.IsNullOrEmpty(candidate.OriginalPath)
            ? null
            : Path.GetFileName(candidate.OriginalPath);

        long? size = null;
        var sha = candidate.Sha256;
        if (File.Exists(candidate.OriginalPath))
        {
            // Gathering metadata is best effort. Any exception, including cancellation during
            // hashing, is swallowed and the detection is still recorded. The size is kept if the
            // length read succeeded. A hash supplied by the caller is kept; the file is hashed
            // only when none was given.
            try
            {
                size = new FileInfo(candidate.OriginalPath).Length;
                sha ??= await ComputeSha256Async(candidate.OriginalPath, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        var item = new LanteLin.Contracts.QuarantineItem(
            Id: id,
            OriginalPath: candidate.OriginalPath,
            QuarantinedPath: null,
            ThreatName: candidate.ThreatName,
            EngineName: candidate.EngineName,
            Category: candidate.Category,
            Severity: candidate.Severity,
            Status: LanteLin.Contracts.QuarantineStatus.Detected,
            DetectedAt: candidate.DetectedAt,
            QuarantinedAt: null,
            Sha256: sha,
            OriginalFileName: fileName,
            OriginalSize: size);

        // Saved as Detected before any move, so QuarantineAsync can load it by id and the
        // detection is kept even if the move fails.
        await _metadata.SaveAsync(item, cancellationToken).ConfigureAwait(false);

        if (_autoQuarantine && QuarantineSourcePolicy.IsSafeToQuarantine(candidate.OriginalPath, out _) && File.Exists(candidate.OriginalPath))
        {
            var result = await QuarantineAsync(id, cancellationToken).ConfigureAwait(false);
            // On failure the returned item is the Detected snapshot, while the stored record has
            // already been set to RestoreFailed by QuarantineAsync.
            if (result.Success)
            {
                var refreshed = await _metadata.GetAsync(id, cancellationToken).ConfigureAwait(false);
                if (refreshed is not null) item = refreshed;
            }
        }

        return item;
    }

    /// <summary>
    /// Moves one recorded file into the store. A Quarantined record returns success without
    /// touching disk, so repeated calls do no harm. A bad id, a missing record or a path refused by
    /// the source policy fails without changing the record.
    /// </summary>
    public async Task<LanteLin.Contracts.QuarantineActionResult> QuarantineAsync(
        string id,
        CancellationToken cancellationToken)
    {
        if (!QuarantineId.IsValid(id))
            return LanteLin.Contracts.QuarantineActionResult.Fail("Invalid quarantine id.", id);

        var item = await _metadata.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (item is null) return LanteLin.Contracts.QuarantineActionResult.Fail("Item not found.", id);
        if (item.Status == LanteLin.Contracts.QuarantineStatus.Quarantined)
            return LanteLin.Contracts.QuarantineActionResult.Ok(id);

        if (!QuarantineSourcePolicy.IsSafeToQuarantine(item.OriginalPath, out var reason))
            return LanteLin.Contracts.QuarantineActionResult.Fail(
                $"Refused to quarantine an unsafe source: {reason}.", id);

        try
        {
            // Marking Quarantining first keeps the record live during the move. A detection of the
            // same path in the meantime finds it but does not start a second move, because only
            // Detected and RestoreFailed are retried.
            await _metadata.SaveAsync(item with { Status = LanteLin.Contracts.QuarantineStatus.Quarantining }, cancellationToken).ConfigureAwait(false);

            var blobPath = _store.GetBlobPath(id);
            await _mover.MoveIntoQuarantineAsync(item.OriginalPath, blobPath, cancellationToken).ConfigureAwait(false);

            // The result is checked on disk rather than taken from the mover returning normally:
            // the blob must exist and the original must be gone, otherwise the catch below records
            // the failure.
            if (!File.Exists(blobPath))
                throw new IOException("The quarantine copy was not created.");
            if (File.Exists(item.OriginalPath))
                throw new IOException("The original file could not be removed from its location.");

            var updated = item with
            {
                QuarantinedPath = blobPath,
                Status = LanteLin.Contracts.QuarantineStatus.Quarantined,
                QuarantinedAt = DateTimeOffset.UtcNow
            };
            await _metadata.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            return LanteLin.Contracts.QuarantineActionResult.Ok(id);
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, marks the item RestoreFailed. That keeps it
            // live, so a later detection retries the move. It is saved without the caller's token,
            // which may be the one just cancelled.
            await _metadata.SaveAsync(item with { Status = LanteLin.Contracts.QuarantineStatus.RestoreFailed }, CancellationToken.None).ConfigureAwait(false);
            return LanteLin.Contracts.QuarantineActionResult.Fail(ex.Message, id);
        }
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns the 32-byte digest as 64 uppercase hex
    /// characters.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    public Task<IReadOnlyList<LanteLin.Contracts.QuarantineItem>> ListAsync(CancellationToken cancellationToken) =>
        _metadata.ListAsync(cancellationToken);

    public async Task<LanteLin.Contracts.QuarantineItem?> GetAsync(string id, CancellationToken cancellationToken)
    {
        if (!QuarantineId.IsValid(id)) return null;
        return await _metadata.GetAsync(id, cancellationToken).ConfigureAwait(false);
    }

    public Task<LanteLin.Contracts.QuarantineActionResult> RestoreAsync(
        string id,
        bool overwrite,
        CancellationToken cancellationToken) =>
        RestoreAsync(id, overwrite, alternatePath: null, cancellationToken);

    public async Task<LanteLin.Contracts.QuarantineActionResult> RestoreAsync(
        string id,
        bool overwrite,
        string? alternatePath,
        CancellationToken cancellationToken)
    {
        if (!QuarantineId.IsValid(id)) return LanteLin.Contracts.QuarantineActionResult.Fail("Invalid quarantine id.", id);

        var item = await _metadata.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (item is null) return LanteLin.Contracts.QuarantineActionResult.Fail("Item not found.", id);
        // Only a Quarantined record with a blob path can be restored; Detected, RestoreFailed and
        // Restored records fail here.
        if (item.Status != LanteLin.Contracts.QuarantineStatus.Quarantined || item.QuarantinedPath is null)
            return LanteLin.Contracts.QuarantineActionResult.Fail("Item is not quarantined.", id);

        // A null or whitespace alternate falls back to the recorded original path, and
        // OriginalPath on the record stays the same either way.
        var destination = string.IsNullOrWhiteSpace(alternatePath) ? item.OriginalPath : alternatePath;

        try
        {
            await _mover.RestoreAsync(item.QuarantinedPath, destination, overwrite, item.Sha256, cancellationToken).ConfigureAwait(false);
            var updated = item with
            {
                Status = LanteLin.Contracts.QuarantineStatus.Restored,
                QuarantinedPath = null
            };
            await _metadata.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            return LanteLin.Contracts.QuarantineActionResult.Ok(id);
        }
        catch (Exception ex)
        {
            // A failed restore leaves the record as it was, still Quarantined with its blob path,
            // so the restore can be tried again.
            return LanteLin.Contracts.QuarantineActionResult.Fail(ex.Message, id);
        }
    }

    public async Task<LanteLin.Contracts.QuarantineActionResult> DeleteAsync(
        string id,
        CancellationToken cancellationToken)
    {
        if (!QuarantineId.IsValid(id)) return LanteLin.Contracts.QuarantineActionResult.Fail("Invalid quarantine id.", id);

        var item = await _metadata.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (item is null) return LanteLin.Contracts.QuarantineActionResult.Fail("Item not found.", id);

        try
        {
            // This works for any status, and a record that never got a blob skips the file step.
            // The blob goes first, so if deleting it throws, the record remains and the delete can
            // be repeated.
            if (item.QuarantinedPath is not null)
                await _mover.DeleteAsync(item.QuarantinedPath, cancellationToken).ConfigureAwait(false);

            await _metadata.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
            return LanteLin.Contracts.QuarantineActionResult.Ok(id);
        }
        catch (Exception ex)
        {
            return LanteLin.Contracts.QuarantineActionResult.Fail(ex.Message, id);
        }
    }
}
