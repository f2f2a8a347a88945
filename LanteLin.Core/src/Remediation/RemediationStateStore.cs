/*
 * Persists the completed log and the previously seen set as one indented JSON document at a fixed
 * full path. Each public method takes a lock and reloads the file, so every read returns fresh
 * lists and every write rewrites the whole document. A missing or unparsable file loads as empty
 * lists, and errors on save are swallowed without telling the caller. The lock covers this
 * instance only.
 */
using System.Text.Json;

namespace LanteLin.Core.Remediation;

/// <summary>
/// Durable remediation state in `remediation-state.json`: the completed log
/// (capped) and the "previously seen" set used by the source-side resolved
/// detection. Thread-safe.
/// </summary>
public sealed class RemediationStateStore
{
    /// <summary>
    /// The log is kept newest-first, and once it holds 201 entries the last, oldest one is dropped.
    /// </summary>
    public const int CompletedCap = 200;
    private readonly string _filePath;
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public sealed record CompletedEntry(string Id, string Title, string Source, string Severity, DateTimeOffset CompletedAtUtc, string Reason);
    public sealed record SeenEntry(string Id, string Title, string Source, string Severity);
    private sealed record State(List<CompletedEntry> Completed, List<SeenEntry> Seen);

    public RemediationStateStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("path required", nameof(filePath));
        // The path is resolved once here, so later changes to the working directory do not move
        // the file.
        _filePath = Path.GetFullPath(filePath);
    }

    private State Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var s = JsonSerializer.Deserialize<State>(File.ReadAllText(_filePath), Json);
                // Lists missing or null in the JSON become empty lists, so callers never see null.
                if (s != null) return new State(s.Completed ?? new(), s.Seen ?? new());
            }
        }
        catch { /* corrupt → empty */ }
        return new State(new(), new());
    }

    private void Save(State s)
    {
        try
        {
            var d = Path.GetDirectoryName(_filePath);
            // The parent directory is created before writing, so the first save works on a fresh
            // location.
            if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(s, Json));
        }
        catch { /* best-effort */ }
    }

    public IReadOnlyList<CompletedEntry> Completed() { lock (_gate) return Load().Completed; }
    public IReadOnlyList<SeenEntry> Seen() { lock (_gate) return Load().Seen; }

    public void AddCompleted(CompletedEntry entry)
    {
        lock (_gate)
        {
            var s = Load();
            // Removing any entry with the same id before inserting at the front keeps ids unique,
            // and the latest entry wins.
            s.Completed.RemoveAll(c => string.Equals(c.Id, entry.Id, StringComparison.Ordinal));
            s.Completed.Insert(0, entry);
            if (s.Completed.Count > CompletedCap) s.Completed.RemoveRange(CompletedCap, s.Completed.Count - CompletedCap);
            Save(s);
        }
    }

    public void ReplaceSeen(IEnumerable<SeenEntry> seen)
    {
        // The completed log is kept as loaded and the seen set is replaced wholesale, with the
        // input enumerated inside the lock.
        lock (_gate) { var s = Load(); Save(new State(s.Completed, seen.ToList())); }
    }
}
