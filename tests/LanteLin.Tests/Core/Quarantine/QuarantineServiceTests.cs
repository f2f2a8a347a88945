/*
 * Drives the quarantine service against a vault folder inside a scratch directory. Create wires up
 * the real stack: a file-system store, a cipher keyed from a key file in the vault root, an
 * encrypting mover that shares that store, and a JSON metadata folder. The tests cover the full
 * detect, list, restore and delete cycle, refusal to restore a modified blob, and recovery after a
 * move is cancelled partway. That last test builds a second service over the same root, so what
 * the first service wrote must be readable by the second.
 */
using LanteLin.Contracts;
using LanteLin.Core.Quarantine;

namespace LanteLin.Tests.Core.Quarantine;

public sealed class QuarantineServiceTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The key file, store root and metadata folder all derive from root, so two calls with the
    /// same root work on the same vault.
    /// </summary>
    internal static QuarantineService Create(string root, bool autoQuarantine)
    {
        var store = new FileSystemQuarantineStore(root);
        var cipher = new AesGcmQuarantineCipher(new FileQuarantineKeyProvider(Path.Combine(root, "quarantine.key")).GetOrCreateKey());
        return new QuarantineService(store, new EncryptingQuarantineFileMover(store, cipher),
            new JsonQuarantineMetadataStore(Path.Combine(root, "meta")), new QuarantineOptions(root, autoQuarantine));
    }

    [Fact]
    public async Task Detected_file_is_encrypted_listed_restored_and_deleted()
    {
        string file = _dir.File("inbox/evil.exe", "MALWARE-BODY");
        var service = Create(Path.Combine(_dir.Path, "vault"), autoQuarantine: true);

        // With autoQuarantine on, recording a detection is expected to move the file right away,
        // not just record it.
        var item = await service.RecordDetectionAsync(new QuarantineCandidate(
            file, "Test.Threat", "fake", ThreatCategory.Trojan, ThreatSeverity.High, DateTimeOffset.UtcNow), CancellationToken.None);

        Assert.Equal(QuarantineStatus.Quarantined, item.Status);
        Assert.False(File.Exists(file));
        // The plaintext marker must not appear in the stored blob, so the content is not kept as
        // written.
        Assert.DoesNotContain("MALWARE-BODY", File.ReadAllText(item.QuarantinedPath));
        Assert.Equal(item.Id, Assert.Single(await service.ListAsync(CancellationToken.None)).Id);

        // The original spot is taken again: restore refuses unless told to overwrite.
        File.WriteAllText(file, "new");
        // New content at the old path occupies the destination, so a non-overwriting restore must
        // fail; with overwrite on, restore brings back the original bytes and removes the blob.
        Assert.False((await service.RestoreAsync(item.Id, overwrite: false, CancellationToken.None)).Success);
        Assert.True((await service.RestoreAsync(item.Id, overwrite: true, CancellationToken.None)).Success);
        Assert.Equal("MALWARE-BODY", File.ReadAllText(file));
        Assert.False(File.Exists(item.QuarantinedPath));

        // Quarantining the restored file again gives a second item for the delete path, which must
        // remove both the blob and the list entry.
        var again = await service.RecordDetectionAsync(new QuarantineCandidate(
            file, "Test.Threat", "fake", ThreatCategory.Trojan, ThreatSeverity.High, DateTimeOffset.UtcNow), CancellationToken.None);
        Assert.True((await service.DeleteAsync(again.Id, CancellationToken.None)).Success);
        Assert.False(File.Exists(again.QuarantinedPath));
        Assert.DoesNotContain(await service.ListAsync(CancellationToken.None), i => i.Id == again.Id);
    }

    [Fact]
    public async Task Tampered_blob_is_not_restored()
    {
        string file = _dir.File("evil.bin", "PAYLOAD");
        var service = Create(Path.Combine(_dir.Path, "vault"), autoQuarantine: true);
        var item = await service.RecordDetectionAsync(new QuarantineCandidate(
            file, "Test.Threat", "fake", ThreatCategory.Trojan, ThreatSeverity.High, DateTimeOffset.UtcNow), CancellationToken.None);

        byte[] blob = File.ReadAllBytes(item.QuarantinedPath);
        // Flipping every bit of the last byte alters the blob; restore must then fail and must not
        // recreate the original file, even with overwrite on.
        blob[^1] ^= 0xFF;
        File.WriteAllBytes(item.QuarantinedPath, blob);

        Assert.False((await service.RestoreAsync(item.Id, overwrite: true, CancellationToken.None)).Success);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task A_move_cancelled_midway_is_retried_by_the_next_detection()
    {
        string file = _dir.File("inbox/evil.exe", "MALWARE-BODY");
        string root = Path.Combine(_dir.Path, "vault");
        using var scan = new CancellationTokenSource();
        // This service uses a mover that cancels the scan source partway through the move.
        var cancelled = new QuarantineService(new FileSystemQuarantineStore(root), new CancellingMover(scan),
            new JsonQuarantineMetadataStore(Path.Combine(root, "meta")), new QuarantineOptions(root, true));
        var candidate = new QuarantineCandidate(
            file, "Test.Threat", "fake", ThreatCategory.Trojan, ThreatSeverity.High, DateTimeOffset.UtcNow);

        // The test expects this await to complete even though the move was cancelled.
        await cancelled.RecordDetectionAsync(candidate, scan.Token);
        // A second service over the same root, using the real mover, handles the same candidate
        // and must finish the quarantine.
        var item = await Create(root, autoQuarantine: true).RecordDetectionAsync(candidate, CancellationToken.None);

        Assert.Equal(QuarantineStatus.Quarantined, item.Status);
        Assert.False(File.Exists(file));
    }

    /// <summary>The scan is cancelled while the file is being moved.</summary>
    private sealed class CancellingMover(CancellationTokenSource scan) : IQuarantineFileMover
    {
        /// <summary>
        /// Cancels the scan source, then throws only if the token it received reflects that
        /// cancellation; the source file is left untouched either way.
        /// </summary>
        public Task MoveIntoQuarantineAsync(string sourcePath, string blobPath, CancellationToken cancellationToken)
        {
            scan.Cancel();
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Restore and delete are not used by the cancellation test, so they only throw.
        /// </summary>
        public Task RestoreAsync(string blobPath, string destinationPath, bool overwrite, string? expectedSha256, CancellationToken cancellationToken)
            => throw new NotSupportedException();

        public Task DeleteAsync(string blobPath, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
