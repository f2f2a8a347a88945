using System.Text.Json;

namespace LanteLin.Core.ActionCenter;

/// <summary>
/// Persisted per-action state (<c>action-state.json</c> by default): dismissed ids and snoozed-until
/// instants. Every operation is lock-guarded and corrupt-file tolerant (missing/garbage → empty),
/// and never propagates an error.
/// </summary>
public sealed class ActionStateStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private sealed record State(List<string> Dismissed, Dictionary<string, DateTimeOffset> SnoozedUntil);

    private readonly string _filePath;
    private readonly object _gate = new();

    public ActionStateStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("path required", nameof(filePath));
        // Resolving to a full path once means a later change of working directory cannot move the
        // file.
        _filePath = Path.GetFullPath(filePath);
    }

    private State Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                // A file missing either property deserializes with that property null, so both are
                // replaced below.
                var loaded = JsonSerializer.Deserialize<State>(File.ReadAllText(_filePath), Json);
                if (loaded is not null)
                    return loaded with
                    {
                        Dismissed = loaded.Dismissed ?? new List<string>(),
                        SnoozedUntil = loaded.SnoozedUntil ?? new Dictionary<string, DateTimeOffset>()
                    };
            }
        }
        catch { }
        // Missing, unreadable or malformed files all fall through to an empty state; a later Save
        // then overwrites the bad file.
        return new State(new List<string>(), new Dictionary<string, DateTimeOffset>());
    }

    private void Save(State s)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            // A bare file name has no directory part, so creation is skipped for it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(s, Json));
        }
        catch { }
    }

    /// <summary>(dismissedIds, snoozedUntilDict) at one point in time.</summary>
    public (IReadOnlySet<string> Dismissed, IReadOnlyDictionary<string, DateTimeOffset> Snoozed) Read()
    {
        lock (_gate)
        {
            var s = Load();
            // Each call rebuilds from disk, so callers get a snapshot that later Dismiss or Snooze
            // calls do not change.
            return (new HashSet<string>(s.Dismissed, StringComparer.Ordinal), s.SnoozedUntil);
        }
    }

    /// <summary>Adds an id to dismissed (no dupes) and removes any snooze entry.</summary>
    public void Dismiss(string id)
    {
        lock (_gate)
        {
            var s = Load();
            // The list check keeps one entry per id even if Dismiss is called twice.
            if (!s.Dismissed.Contains(id)) s.Dismissed.Add(id);
            // Dismissal supersedes snoozing, so any pending snooze for the id is dropped.
            s.SnoozedUntil.Remove(id);
            Save(s);
        }
    }

    /// <summary>Records the snooze end instant for an id.</summary>
    public void Snooze(string id, DateTimeOffset until)
    {
        lock (_gate)
        {
            var s = Load();
            // A later snooze replaces the earlier end time rather than extending it.
            s.SnoozedUntil[id] = until;
            Save(s);
        }
    }
}

/// <summary>
/// The append-only action history (<c>action-history.jsonl</c> by default): one JSON object per line,
/// appended under a lock; an append or read failure never propagates.
/// </summary>
public sealed class ActionHistoryStore
{
    private readonly string _filePath;
    private readonly object _gate = new();

    public ActionHistoryStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("path required", nameof(filePath));
        _filePath = Path.GetFullPath(filePath);
    }

    /// <summary>Appends one line of JSON. Never throws.</summary>
    public void Append(LanteLin.Contracts.ActionHistoryItemDto item)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Only the write is locked; the directory creation is idempotent.
            lock (_gate) File.AppendAllText(_filePath, JsonSerializer.Serialize(item) + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>The last up-to-<paramref name="max"/> entries, newest first; skips bad lines; missing
    /// or unreadable file → empty.</summary>
    public IReadOnlyList<LanteLin.Contracts.ActionHistoryItemDto> Read(int max)
    {
        // Zero or negative max returns empty without touching the file.
        if (max <= 0) return Array.Empty<LanteLin.Contracts.ActionHistoryItemDto>();
        try
        {
            if (!File.Exists(_filePath)) return Array.Empty<LanteLin.Contracts.ActionHistoryItemDto>();
            string[] lines;
            lock (_gate) lines = File.ReadAllLines(_filePath);
            var parsed = new List<LanteLin.Contracts.ActionHistoryItemDto>();
            foreach (var line in lines)
            {
                // Blank lines, such as a trailing newline, are ignored; a malformed line is
                // skipped on its own without losing the rest.
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var item = JsonSerializer.Deserialize<LanteLin.Contracts.ActionHistoryItemDto>(line);
                    if (item is not null) parsed.Add(item);
                }
                catch { }
            }
            // Lines are appended oldest first, so reversing puts the newest first before taking
            // max.
            parsed.Reverse();
            return parsed.Count > max ? parsed.GetRange(0, max) : parsed;
        }
        catch
        {
            return Array.Empty<LanteLin.Contracts.ActionHistoryItemDto>();
        }
    }
}

/// <summary>
/// Persisted notification rules (<c>notification-rules.json</c> by default): the minimum severity
/// for actions to surface. Corrupt-file tolerant, never propagates an error.
/// </summary>
public sealed class NotificationRuleStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _filePath;
    private readonly object _gate = new();

    public NotificationRuleStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("path required", nameof(filePath));
        _filePath = Path.GetFullPath(filePath);
    }

    /// <summary>The saved rules; missing/corrupt file → defaults (<c>"Low"</c>).</summary>
    public LanteLin.Contracts.NotificationRulesDto Get()
    {
        try
        {
            // Reads share the write lock so a half-written file is not read by this instance.
            lock (_gate)
            {
                if (File.Exists(_filePath))
                {
                    var loaded = JsonSerializer.Deserialize<LanteLin.Contracts.NotificationRulesDto>(File.ReadAllText(_filePath), Json);
                    if (loaded is not null) return Normalize(loaded);
                }
            }
        }
        catch { }
        // The default "Low" hides only Info items.
        return new LanteLin.Contracts.NotificationRulesDto("Low");
    }

    /// <summary>Normalizes (unknown → Low), saves, and returns the saved rules. Never throws.</summary>
    public LanteLin.Contracts.NotificationRulesDto Set(LanteLin.Contracts.NotificationRulesDto rules)
    {
        var normalized = Normalize(rules);
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            lock (_gate) File.WriteAllText(_filePath, JsonSerializer.Serialize(normalized, Json));
        }
        catch { }
        return normalized;
    }

    private static readonly string[] Valid = new[] { "Info", "Low", "Medium", "High", "Critical" };
    /// <summary>
    /// Matching is case-insensitive but returns the canonical spelling, so "high" is stored as
    /// "High"; a null rules object also yields "Low".
    /// </summary>
    private static LanteLin.Contracts.NotificationRulesDto Normalize(LanteLin.Contracts.NotificationRulesDto r)
        => new(Array.Find(Valid, v => string.Equals(v, r?.MinSeverity, StringComparison.OrdinalIgnoreCase)) ?? "Low");
}
