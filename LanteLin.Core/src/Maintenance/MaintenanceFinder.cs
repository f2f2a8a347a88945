/*
 * Walks a folder up to a fixed file cap and either ranks files by size or groups identical files,
 * passing along whether the walk was truncated. Duplicate detection buckets files by length,
 * hashes only the files that share a length, and reports the sets whose hashes match. Any file
 * that fails to size or hash is skipped silently.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Maintenance;

/// <summary>Big-file finder and duplicate detector over a folder (US-24). Scan-only; never removes anything.</summary>
public sealed class MaintenanceFinder
{
    /// <summary>
    /// Limit handed to the walker; its truncated flag is passed through to both responses.
    /// </summary>
    public const int MaxFilesScan = 100_000;
    private readonly Utilities.IFileHasher _hasher;

    public MaintenanceFinder(Utilities.IFileHasher hasher)
    {
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
    }

    public FindLargeFilesResponse FindLargeFiles(string folder, int top, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return new FindLargeFilesResponse([], false, "Folder not found: " + folder);

        IReadOnlyList<string> files = MaintenanceWalker.Enumerate(folder, MaxFilesScan, out bool truncated);
        var sized = new List<LargeFileDto>();
        foreach (string file in files)
        {
            ct.ThrowIfCancellationRequested();
            // A file that vanishes or can't be read between the walk and this step is dropped
            // instead of failing the scan.
            try { sized.Add(new LargeFileDto(file, new FileInfo(file).Length)); } catch { }
        }

        // The top count is clamped to 1..1000, so 0 yields at most one file and 5000 yields at
        // most 1000.
        LargeFileDto[] ranked = sized.OrderByDescending(x => x.SizeBytes).Take(Math.Clamp(top, 1, 1000)).ToArray();
        return new FindLargeFilesResponse(ranked, truncated, null);
    }

    /// <summary>Group by size first, then by content hash so only true duplicates are reported (no false positives).</summary>
    public async Task<FindDuplicateFilesResponse> FindDuplicatesAsync(string folder, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return new FindDuplicateFilesResponse([], false, "Folder not found: " + folder);

        IReadOnlyList<string> files = MaintenanceWalker.Enumerate(folder, MaxFilesScan, out bool truncated);
        var bySize = new Dictionary<long, List<string>>();
        foreach (string file in files)
        {
            try
            {
                long size = new FileInfo(file).Length;
                // Empty files are excluded, so they never form a duplicate group.
                if (size == 0) continue;
                if (!bySize.TryGetValue(size, out List<string>? group)) bySize[size] = group = [];
                group.Add(file);
            }
            catch { }
        }

        var groups = new List<DuplicateGroupDto>();
        // Only lengths shared by two or more files are hashed, because a file with a unique length
        // cannot have a duplicate.
        foreach (System.Collections.Generic.KeyValuePair<long, List<string>> kv in bySize.Where(k => k.Value.Count > 1))
        {
            // Hash keys compare case-insensitively, so the same digest in upper or lower case
            // lands in one group.
            var byHash = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in kv.Value)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    (string sha, _, _) = await _hasher.HashAsync(file, ct).ConfigureAwait(false);
                    if (!byHash.TryGetValue(sha, out List<string>? h)) byHash[sha] = h = [];
                    h.Add(file);
                }
                catch { }
            }
            foreach (System.Collections.Generic.KeyValuePair<string, List<string>> h in byHash.Where(b => b.Value.Count > 1))
                groups.Add(new DuplicateGroupDto(h.Key, kv.Key, h.Value));
        }

        return new FindDuplicateFilesResponse(groups.OrderByDescending(g => g.SizeBytes).ToArray(), truncated, null);
    }
}
