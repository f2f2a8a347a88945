/*
 * Keeps the task list in one JSON file and rewrites the whole file on every change. Save, Delete
 * and UpdateStatus each read the full list through All, edit it in memory and pass it to Persist,
 * all under one lock; All takes that same lock again, which Monitor allows for the thread that
 * holds it. Read and write errors are swallowed, so a missing, unreadable or malformed file reads
 * as an empty list, and a failed write goes unreported.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Scheduling2;

/// <summary>
/// The saved scheduler tasks, kept as one JSON array. Ids compare case-insensitively; a save with an
/// existing id replaces that task.
/// </summary>
public sealed class ScheduledTaskStore {
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    readonly string _filePath;
    readonly object _gate = new();

    public ScheduledTaskStore(string filePath) {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("path required", nameof(filePath));
        // A relative path is resolved against the current directory once, at construction.
        _filePath = Path.GetFullPath(filePath);
    }

    public IReadOnlyList<ScheduledTaskDto> All() {
        try {
            lock (_gate) {
                // A file that contains JSON null also gives an empty list.
                return File.Exists(_filePath)
                    ? (JsonSerializer.Deserialize<List<ScheduledTaskDto>>(File.ReadAllText(_filePath), Json) ?? new List<ScheduledTaskDto>())
                    : new List<ScheduledTaskDto>();
            }
        } catch { return new List<ScheduledTaskDto>(); }
    }

    public ScheduledTaskDto? Get(string id) => All().FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    public ScheduledTaskDto Save(ScheduledTaskDto task) {
        ArgumentNullException.ThrowIfNull(task);
        // Example: Hour 25 becomes 23 and -1 becomes 0; a blank id gets a new GUID in 32-hex-digit
        // "N" form.
        var normalized = task with {
            Id = string.IsNullOrWhiteSpace(task.Id) ? Guid.NewGuid().ToString("N") : task.Id,
            Title = string.IsNullOrWhiteSpace(task.Title) ? "Task" : task.Title,
            Hour = Math.Clamp(task.Hour, 0, 23),
            LastStatus = string.IsNullOrWhiteSpace(task.LastStatus) ? "Never run" : task.LastStatus,
        };
        lock (_gate) {
            // Removes any task with the same id before adding, so a replaced task moves to the end
            // of the list.
            var list = All().Where(t => !string.Equals(t.Id, normalized.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            list.Add(normalized);
            Persist(list);
        }
        return normalized;
    }

    public bool Delete(string id) {
        lock (_gate) {
            var all = All();
            var kept = all.Where(t => !string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)).ToList();
            // Equal counts mean no id matched, so the file is not rewritten and false is returned.
            if (kept.Count == all.Count) return false;
            Persist(kept);
            return true;
        }
    }

    /// <summary>Records a run's time and result label; an unknown id is ignored.</summary>
    public void UpdateStatus(string id, DateTimeOffset runUtc, string status) {
        lock (_gate) {
            var list = All().ToList();
            int i = list.FindIndex(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return;
            list[i] = list[i] with { LastRunUtc = runUtc, LastStatus = status };
            Persist(list);
        }
    }

    void Persist(List<ScheduledTaskDto> list) {
        try {
            var dir = Path.GetDirectoryName(_filePath);
            // Creates any missing parent folders; the name is empty for a file path at a root.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(list, Json));
        } catch { }
    }
}
