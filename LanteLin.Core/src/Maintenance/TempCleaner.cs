/*
 * Sizes and deletes the files found under each temp root the injected provider supplies, using
 * MaintenanceWalker to enumerate them. Measure and Clean resolve roots the same way, so both see
 * the same set of roots. Clean also checks that each path lies beneath its root before deleting
 * it, and it tallies failures rather than stopping.
 */
using LanteLin.Contracts;
using System.IO;

namespace LanteLin.Core.Maintenance;

/// <summary>
/// Measures and removes regular FILES only in explicit app-owned/user temp roots. Folders are left in place,
/// reparse-point directories are not followed, and only files under the root are deleted.
/// </summary>
public sealed class TempCleaner
{
    /// <summary>
    /// The cap applies per root, so the files visited can total this times the number of roots;
    /// both callers discard the truncated flag.
    /// </summary>
    public const int MaxFilesScan = 200_000;
    private readonly ITempLocationProvider _locations;

    public TempCleaner(ITempLocationProvider locations)
        => _locations = locations ?? throw new ArgumentNullException(nameof(locations));

    public MeasureTempCleanupResponse Measure()
    {
        long bytes = 0;
        int files = 0;
        var roots = new List<string>();
        foreach (var root in DistinctExistingRoots())
        {
            roots.Add(root);
            foreach (var f in MaintenanceWalker.Enumerate(root, MaxFilesScan, out _))
            {
                // A file that cannot be sized is left out of both the byte count and the file
                // count.
                try { bytes += new FileInfo(f).Length; files++; }
                catch { }
            }
        }
        return new MeasureTempCleanupResponse(bytes, files, roots);
    }

    public CleanTempFilesResponse Clean()
    {
        long freed = 0;
        int removed = 0, skipped = 0;

        foreach (var root in DistinctExistingRoots())
        {
            foreach (var f in MaintenanceWalker.Enumerate(root, MaxFilesScan, out _))
            {
                // Paths not strictly inside the root are passed over without being counted as
                // skipped.
                if (!IsUnder(f, root)) continue;
                try
                {
                    // Length is read before deletion so freed sums only files actually removed; a
                    // failure in either step counts as skipped and adds no bytes.
                    var len = new FileInfo(f).Length;
                    File.Delete(f);
                    freed += len;
                    removed++;
                }
                catch { skipped++; }
            }
        }

        // Success is reported as true however many files were skipped.
        return new CleanTempFilesResponse(true, freed, removed, skipped, null);
    }

    /// <summary>
    /// Relative entries are made absolute, and absolute paths differing only in case are walked
    /// once.
    /// </summary>
    private IEnumerable<string> DistinctExistingRoots()
        => _locations.TempRoots()
            .Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r))
            .Select(r => Path.GetFullPath(r))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static bool IsUnder(string path, string root)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // One trailing separator is trimmed and then appended, so root C:\Temp matches
            // C:\Temp\a.txt but not C:\TempOld\a.txt, and the root itself never matches.
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            return full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
