using LanteLin.Contracts;

namespace LanteLin.Core.Exclusions;

/// <summary>
/// In-memory snapshot of the repository's rules, read by the scanner on every file. A path rule
/// excludes that path and everything under it (ignoring case, as Windows paths do); a hash rule
/// excludes files whose SHA-256 matches in any letter case. <see cref="RefreshAsync"/> swaps in a
/// new snapshot after every change.
/// </summary>
public sealed class ExclusionService : IExclusionService
{
    private readonly IExclusionRepository _repository;
    private volatile Snapshot _snapshot = new(Array.Empty<string>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    public ExclusionService(IExclusionRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public bool HasHashRules => _snapshot.Hashes.Count > 0;

    public bool IsExcludedHash(string sha256) =>
        !string.IsNullOrWhiteSpace(sha256) && _snapshot.Hashes.Contains(sha256.Trim());

    public bool IsExcludedPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return false; }

        foreach (var root in _snapshot.Paths)
        {
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                return true;
            // The separator stops C:\Data from matching C:\Database.
            var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var rules = await _repository.ListAsync(cancellationToken).ConfigureAwait(false);
        var paths = new List<string>();
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            if (string.IsNullOrWhiteSpace(rule.Value))
                continue;
            if (rule.Kind == ExclusionKind.Hash)
            {
                hashes.Add(rule.Value.Trim());
                continue;
            }

            try { paths.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(rule.Value))); }
            catch { /* an unusable stored path excludes nothing */ }
        }

        _snapshot = new Snapshot(paths, hashes);
    }

    private sealed record Snapshot(IReadOnlyList<string> Paths, HashSet<string> Hashes);
}
