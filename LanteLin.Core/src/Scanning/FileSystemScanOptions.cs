/*
 * Holds file-system scan limits as an immutable record whose init-only defaults can be overridden
 * per scan with a with-expression; Default is one shared instance built from those defaults.
 */
namespace LanteLin.Core.Scanning;

public sealed record FileSystemScanOptions
{
    public static FileSystemScanOptions Default { get; } = new FileSystemScanOptions();

    public int MaxDepth { get; init; } = 32;

    public long MaxFiles { get; init; } = 1_000_000;

    public bool SkipLargeFiles { get; init; }

    /// <summary>
    /// 64 * 1024 * 1024 is 67,108,864 bytes (64 MiB), computed in int and then widened to long.
    /// </summary>
    public long MaxFileSizeBytes { get; init; } = 64 * 1024 * 1024;

    public IReadOnlyList<string> QuickScanRoots { get; init; } = DefaultQuickRoots();

    /// <summary>
    /// Runs for every instance that keeps the default roots. Special folders the platform reports
    /// as empty are left out, so the list's length varies by host.
    /// </summary>
    private static IReadOnlyList<string> DefaultQuickRoots()
    {
        var roots = new List<string>();

        void AddIf(string? path)
        {
            if (!string.IsNullOrEmpty(path)) roots.Add(path);
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Downloads is derived from the profile path, not read as a special folder, so it is added
        // even if that folder does not exist.
        if (!string.IsNullOrEmpty(userProfile)) roots.Add(Path.Combine(userProfile, "Downloads"));

        AddIf(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        roots.Add(Path.GetTempPath()); // always set, so the quick-scan root list is never empty
        AddIf(Environment.GetFolderPath(Environment.SpecialFolder.Startup));
        AddIf(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

        return roots;
    }
}
