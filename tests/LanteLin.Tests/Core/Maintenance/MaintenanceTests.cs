/*
 * Runs the maintenance command handler against real files in a scratch folder. Temp cleanup goes
 * through a TempCleaner whose only temp root is a subfolder of that folder, and the large-file and
 * duplicate finders walk a sibling data subfolder using a streaming hasher. Each test writes its
 * files first and then calls the handler, so every expected size follows directly from the length
 * of the string that was written.
 */
using LanteLin.Contracts;
using LanteLin.Core.Maintenance;
using LanteLin.Core.Utilities;

namespace LanteLin.Tests.Core.Maintenance;

public sealed class MaintenanceTests : IDisposable
{
    /// <summary>
    /// Each test class instance gets its own folder, so tests never see each other's files; Dispose
    /// removes it.
    /// </summary>
    private readonly ScratchFolder _dir = new();
    private readonly MaintenanceCommandHandler _handler;

    public MaintenanceTests()
    {
        _handler = new MaintenanceCommandHandler(
            new TempCleaner(new FixedTemp(Path.Combine(_dir.Path, "temp"))),
            new MaintenanceFinder(new StreamingFileHasher()));
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Temp_cleanup_measures_and_deletes_only_after_confirmation()
    {
        _dir.File("temp/a.tmp", new string('a', 100));
        _dir.File("temp/sub/b.tmp", new string('b', 50));

        MeasureTempCleanupResponse measured = await _handler.MeasureTempAsync(new MeasureTempCleanupRequest(), CancellationToken.None);
        // 100 and 50 single-byte characters give 150 bytes across two files, and one of them is in
        // a subfolder, so the measurement has to recurse.
        Assert.Equal((150L, 2), (measured.BytesReclaimable, measured.FileCount));

        // A false confirmation flag must fail and leave the files where they are.
        CleanTempFilesResponse refused = await _handler.CleanTempAsync(new CleanTempFilesRequest(false), CancellationToken.None);
        Assert.False(refused.Success);
        Assert.True(File.Exists(Path.Combine(_dir.Path, "temp", "a.tmp")));

        CleanTempFilesResponse cleaned = await _handler.CleanTempAsync(new CleanTempFilesRequest(true), CancellationToken.None);
        Assert.Equal((150L, 2), (cleaned.BytesFreed, cleaned.FilesDeleted));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_dir.Path, "temp"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Finders_rank_large_files_and_group_duplicates_by_hash()
    {
        string copy1 = _dir.File("data/one.bin", "same content");
        string copy2 = _dir.File("data/deep/two.bin", "same content");
        _dir.File("data/other.bin", "SAME CONTENT");
        string big = _dir.File("data/big.bin", new string('x', 4096));

        // Only the 4096-byte file is expected back, not the small ones.
        FindLargeFilesResponse large = await _handler.FindLargeFilesAsync(new FindLargeFilesRequest(Path.Combine(_dir.Path, "data"), 1), CancellationToken.None);
        Assert.Equal(big, Assert.Single(large.Files).Path);

        // The upper-case file differs in bytes, so it must stay out of the group; only the two
        // identical files, one of them nested deeper, share a hash.
        FindDuplicateFilesResponse dups = await _handler.FindDuplicatesAsync(new FindDuplicateFilesRequest(Path.Combine(_dir.Path, "data")), CancellationToken.None);
        DuplicateGroupDto group = Assert.Single(dups.Groups);
        Assert.Equal(new[] { copy1, copy2 }.OrderBy(p => p), group.Paths.OrderBy(p => p));
    }

    /// <summary>
    /// Points temp cleanup at the scratch subfolder instead of a system temp location.
    /// </summary>
    private sealed class FixedTemp(string root) : ITempLocationProvider
    {
        public IEnumerable<string> TempRoots() => new[] { root };
    }
}
