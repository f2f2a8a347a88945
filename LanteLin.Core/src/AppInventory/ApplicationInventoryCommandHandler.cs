/*
 * Lists installed software with risk flags and tracks software changes against a saved baseline.
 * Each handler call first reads the current inventory from the provider. GetChangesAsync either
 * saves a first baseline, when no baseline file exists, or diffs the stored baseline against the
 * current entries by name, ignoring case. Accepting overwrites the baseline with the current
 * inventory, and resetting deletes it so that the next change read sets up a new one. Establish,
 * accept and reset each append one JSON line to an audit file, which is read back newest first,
 * but detected diffs themselves are never written to the audit.
 */
using LanteLin.Contracts;
using LanteLin.Core.VulnAssessment;

namespace LanteLin.Core.AppInventory;

public static class CommonSoftwareCatalog
{
    /// <summary>
    /// Entries are matched as ordinal substrings of the lowercased text, so they must be lowercase,
    /// and short entries such as "git" or "amd" match any text that contains them.
    /// </summary>
    public static readonly IReadOnlyList<string> CommonPublishers = new[] { "microsoft", "google", "mozilla", "apple", "adobe", "oracle", "intel", "nvidia", "amd", "realtek", "dell", "hp", "lenovo", "logitech", "vmware", "citrix", "cisco", "zoom", "valve", "dropbox", "slack", "jetbrains", "python", "node.js", "git", "7-zip", "vlc", "notepad++", "wireshark", "docker", "amazon", "advanced micro devices" };
    public static bool IsCommon(InstalledSoftware sw)
    {
        // Publisher and name are joined with a space, so a match can come from either field; e.g.
        // a null Publisher with Name "Mozilla Firefox" gives " mozilla firefox", which contains
        // "mozilla".
        string p = ((sw.Publisher ?? string.Empty) + " " + (sw.Name ?? string.Empty)).ToLowerInvariant();
        foreach (string pub in CommonPublishers) if (p.Contains(pub, StringComparison.Ordinal)) return true;
        return false;
    }
}

public static class SoftwareRiskEvaluator
{
    public const string FlagUnknownPublisher = "Unknown publisher";
    public const string FlagNotCommon = "Not in curated common-software list";
    /// <summary>
    /// Returns zero, one or two flags; a blank publisher yields both flags unless the name itself
    /// contains a catalog entry.
    /// </summary>
    public static IReadOnlyList<string> Evaluate(InstalledSoftware sw)
    {
        var r = new List<string>();
        if (string.IsNullOrWhiteSpace(sw.Publisher)) r.Add(FlagUnknownPublisher);
        if (!CommonSoftwareCatalog.IsCommon(sw)) r.Add(FlagNotCommon);
        return r;
    }
}

public static class SoftwareChangeDiffer
{
    /// <summary>
    /// Compares entries by name only. When the baseline comes from Load, its lookup ignores case,
    /// like curMap. Versions are compared ignoring case, so baseline "7.0" against current "7.1"
    /// gives VersionChanged "7.0 → 7.1", while null on both sides counts as equal.
    /// </summary>
    public static IReadOnlyList<(string Kind, string Name, string Detail)> Diff(IReadOnlyDictionary<string, string> baseline, IReadOnlyList<InstalledSoftware> current)
    {
        var c = new List<(string, string, string)>();
        var curMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // curMap is used only to find baseline names that are missing from the current list; when
        // a current name appears twice, the last version seen is kept.
        foreach (var s in current) curMap[s.Name] = s.Version;
        foreach (var s in current)
        {
            if (!baseline.TryGetValue(s.Name, out var oldV))
                c.Add(("Added", s.Name, s.Version is null ? "newly installed" : $"newly installed ({s.Version})"));
            else if (!string.Equals(oldV, s.Version, StringComparison.OrdinalIgnoreCase))
                c.Add(("VersionChanged", s.Name, $"{oldV ?? "?"} → {s.Version ?? "?"}"));
        }
        // Removals come after all additions and version changes, so the output lists the
        // current-list order first, then the baseline's enumeration order.
        foreach (var kv in baseline)
            if (!curMap.ContainsKey(kv.Key))
                c.Add(("Removed", kv.Key, kv.Value is null ? "uninstalled" : $"uninstalled (was {kv.Value})"));
        return c;
    }
}

/// <summary>
/// Stores the baseline as a JSON array of InstalledSoftware at a fixed absolute path. The lock
/// orders access only within one instance, not across processes or other instances that use the
/// same file.
/// </summary>
public sealed class SoftwareBaselineStore
{
    private readonly string _filePath;
    private readonly object _gate = new();
    public SoftwareBaselineStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("path required", nameof(filePath));
        _filePath = System.IO.Path.GetFullPath(filePath);
    }
    public bool Exists => System.IO.File.Exists(_filePath);
    /// <summary>
    /// A missing file, an unreadable file and invalid JSON all give an empty case-insensitive map,
    /// which looks the same as an empty baseline.
    /// </summary>
    public IReadOnlyDictionary<string, string> Load()
    {
        try
        {
            lock (_gate)
            {
                if (!System.IO.File.Exists(_filePath)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var doc = System.Text.Json.JsonSerializer.Deserialize<List<InstalledSoftware>>(System.IO.File.ReadAllText(_filePath));
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The ! only silences nullability checks, so a null version still goes into the
                // map as null; when names repeat, the last version is kept.
                if (doc != null) foreach (var s in doc) map[s.Name] = s.Version!;
                return map;
            }
        }
        catch { return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
    }
    /// <summary>
    /// Overwrites the whole file. Exceptions are swallowed, so the caller cannot tell whether the
    /// write happened, and Exists may stay false afterwards.
    /// </summary>
    public void Save(IReadOnlyList<InstalledSoftware> current)
    {
        try
        {
            string? dir = System.IO.Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            var list = current.Select(s => new InstalledSoftware(s.Name, s.Version, s.Publisher)).ToList();
            // The directory is created outside the lock; only the file write is serialised.
            lock (_gate) System.IO.File.WriteAllText(_filePath, System.Text.Json.JsonSerializer.Serialize(list));
        }
        catch { }
    }
    public void Delete() { try { lock (_gate) if (System.IO.File.Exists(_filePath)) System.IO.File.Delete(_filePath); } catch { } }
}

/// <summary>
/// Keeps an append-only log with one serialised SoftwareChangeItemDto per line; write and read
/// failures are swallowed.
/// </summary>
public sealed class SoftwareChangeAuditStore
{
    private readonly string _filePath;
    private readonly object _gate = new();
    public SoftwareChangeAuditStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("path required", nameof(filePath));
        _filePath = System.IO.Path.GetFullPath(filePath);
    }
    public void Append(SoftwareChangeItemDto item)
    {
        try { string? dir = System.IO.Path.GetDirectoryName(_filePath); if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
              lock (_gate) System.IO.File.AppendAllText(_filePath, System.Text.Json.JsonSerializer.Serialize(item) + Environment.NewLine); } catch { }
    }
    /// <summary>
    /// Reads the whole file and skips blank or unparsable lines one at a time, then reverses the
    /// list so the newest entry comes first; e.g. 700 valid lines with max 500 return the last 500
    /// appended, newest first.
    /// </summary>
    public IReadOnlyList<SoftwareChangeItemDto> Read(int max)
    {
        if (max <= 0) return Array.Empty<SoftwareChangeItemDto>();
        try
        {
            if (!System.IO.File.Exists(_filePath)) return Array.Empty<SoftwareChangeItemDto>();
            string[] lines;
            lock (_gate) lines = System.IO.File.ReadAllLines(_filePath);
            var parsed = new List<SoftwareChangeItemDto>();
            foreach (var l in lines)
            {
                if (string.IsNullOrWhiteSpace(l)) continue;
                try { var i = System.Text.Json.JsonSerializer.Deserialize<SoftwareChangeItemDto>(l); if (i is not null) parsed.Add(i); } catch { }
            }
            parsed.Reverse();
            return parsed.Count > max ? parsed.GetRange(0, max) : parsed;
        }
        catch { return Array.Empty<SoftwareChangeItemDto>(); }
    }
}

public sealed class ApplicationInventoryCommandHandler : IApplicationInventoryCommandHandler
{
    /// <summary>
    /// Sets the upper bound on how many audit entries a change query returns.
    /// </summary>
    public const int MaxAudit = 500;
    private readonly IApplicationInventoryProvider _inventory;
    private readonly SoftwareBaselineStore _baseline;
    private readonly SoftwareChangeAuditStore _audit;
    /// <summary>
    /// Supplies timestamps for audit and change items; it defaults to the current UTC time and can
    /// be replaced, for example by a fixed clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc;
    public ApplicationInventoryCommandHandler(IApplicationInventoryProvider inventory, SoftwareBaselineStore baseline, SoftwareChangeAuditStore audit, Func<DateTimeOffset>? nowUtc = null)
    {
        _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        _baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Items are sorted by name ignoring case, and each one carries the provider's Source and the
    /// flags from SoftwareRiskEvaluator; the request is not read.
    /// </summary>
    public async Task<GetSoftwareInventoryResponse> GetInventoryAsync(GetSoftwareInventoryRequest request, CancellationToken cancellationToken)
    {
        var installed = await _inventory.GetAsync(cancellationToken).ConfigureAwait(false);
        var items = installed
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => new SoftwareItemDto(s.Name, s.Version, s.Publisher, _inventory.Source, SoftwareRiskEvaluator.Evaluate(s)))
            .ToArray();
        string? note = items.Length == 0 ? "No installed software was enumerated (coverage = registry + optional osquery)." : null;
        return new GetSoftwareInventoryResponse(items, items.Length, _inventory.Source, note);
    }

    public async Task<GetSoftwareChangesResponse> GetChangesAsync(GetSoftwareChangesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var current = await _inventory.GetAsync(cancellationToken).ConfigureAwait(false);
        // A Max of 0 or below becomes 1, and 10000 becomes 500.
        int max = Math.Clamp(request.Max, 1, MaxAudit);
        // With no baseline file, the current list is saved as the baseline and the call reports
        // Established with no changes, returning only the audit history.
        if (!_baseline.Exists)
        {
            _baseline.Save(current);
            _audit.Append(new SoftwareChangeItemDto(_nowUtc(), "Established", "(baseline)", $"Initial baseline of {current.Count} apps."));
            return new GetSoftwareChangesResponse("Established", Array.Empty<SoftwareChangeItemDto>(), _audit.Read(max));
        }
        // Diffs are computed afresh on every call and not persisted, so they keep appearing until
        // the baseline is accepted. Each item reads the clock on its own, so timestamps within one
        // response can differ slightly.
        var diff = SoftwareChangeDiffer.Diff(_baseline.Load(), current);
        var items = diff.Select(c => new SoftwareChangeItemDto(_nowUtc(), c.Kind, c.Name, c.Detail)).ToArray();
        return new GetSoftwareChangesResponse("Active", items, _audit.Read(max));
    }

    public async Task<AcceptSoftwareBaselineResponse> AcceptBaselineAsync(AcceptSoftwareBaselineRequest request, CancellationToken cancellationToken)
    {
        var current = await _inventory.GetAsync(cancellationToken).ConfigureAwait(false);
        // With an existing baseline, the count is the number of diff entries; otherwise every
        // current app counts as promoted, e.g. 120 apps give 120.
        int promoted = _baseline.Exists ? SoftwareChangeDiffer.Diff(_baseline.Load(), current).Count : current.Count;
        _baseline.Save(current);
        _audit.Append(new SoftwareChangeItemDto(_nowUtc(), "Accepted", "(baseline)", $"Promoted {promoted} change(s); baseline now {current.Count} apps."));
        // Reports success even when Save swallowed a failure.
        return new AcceptSoftwareBaselineResponse(true, promoted);
    }

    /// <summary>
    /// Runs synchronously; the next GetChangesAsync finds no file and sets up a new baseline.
    /// </summary>
    public Task<ResetSoftwareBaselineResponse> ResetBaselineAsync(ResetSoftwareBaselineRequest request, CancellationToken cancellationToken)
    {
        _baseline.Delete();
        _audit.Append(new SoftwareChangeItemDto(_nowUtc(), "Reset", "(baseline)", "Baseline deleted; will re-establish on next read."));
        return Task.FromResult(new ResetSoftwareBaselineResponse(true));
    }
}
