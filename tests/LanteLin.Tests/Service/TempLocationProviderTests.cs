/*
 * Checks that the temp cleaner, given the Unix temp location provider, measures and empties
 * exactly the folder named by TMPDIR. Because the test changes a process-wide environment
 * variable, its collection turns off parallel runs. The constructor saves the old value and
 * Dispose restores it, whether or not the test passes.
 */
using LanteLin.Core.Maintenance;
using LanteLin.Service.Maintenance;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Service;

/// <summary>
/// Disabling parallelization keeps other tests from seeing the changed TMPDIR while this one runs.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class TempEnvironmentCollection
{
    public const string Name = "Process temp folder";
}

/// <summary>Points the process's temp folder (TMPDIR) at a laid-out folder, so it runs alone.</summary>
[Collection(TempEnvironmentCollection.Name)]
public sealed class TempLocationProviderTests : IDisposable
{
    private readonly ScratchFolder _dir = new();
    /// <summary>
    /// Captured before the test changes it; restoring a null value removes the variable again.
    /// </summary>
    private readonly string? _savedTmp = Environment.GetEnvironmentVariable("TMPDIR");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TMPDIR", _savedTmp);
        _dir.Dispose();
    }

    [Fact]
    public void Temp_cleaner_measures_and_empties_the_process_temp_folder_the_provider_names()
    {
        // Windows reads TEMP, so setting TMPDIR would not steer the provider there.
        if (OperatingSystem.IsWindows()) return; // TMPDIR is the Unix spelling; Windows reads TEMP.
        string temp = Path.Combine(_dir.Path, "tmp");
        // Two files of 5 and 3 bytes, one nested, give the expected totals of 8 bytes in 2 files.
        _dir.File("tmp/a.tmp", "12345");
        _dir.File("tmp/sub/b.tmp", "123");
        _dir.File("keep.txt", "outside the temp folder");
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        var cleaner = new TempCleaner(new WindowsTempLocationProvider());

        var measured = cleaner.Measure();
        var cleaned = cleaner.Clean();

        // The provider reports the folder as a full path with a trailing separator, hence the "/"
        // added before comparing.
        Assert.Equal(new[] { Path.GetFullPath(temp + "/") }, measured.Locations);
        Assert.Equal((8L, 2), (measured.BytesReclaimable, measured.FileCount));
        Assert.Equal(8L, cleaned.BytesFreed);
        Assert.Empty(Directory.GetFiles(temp, "*", SearchOption.AllDirectories));
        // A file beside the temp folder, not inside it, must survive the clean.
        Assert.True(File.Exists(Path.Combine(_dir.Path, "keep.txt")));
    }
}
