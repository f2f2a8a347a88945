/*
 * Persists saved report packs as one indented JSON array in a single file. Each write reads the
 * whole list, changes it in memory, and rewrites the file. One lock per instance guards all reads
 * and writes. `All` and `Get` return an empty result on any failure, but `Save` and `Delete` let
 * I/O or JSON errors reach the caller.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Reports;

/// <summary>JSON-backed store of saved report packs (named bundles). Testable via an explicit base path.</summary>
public sealed class ReportPackStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _gate = new();

    public ReportPackStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("path required", nameof(filePath));
        _filePath = Path.GetFullPath(filePath);
    }

    public IReadOnlyList<ReportPackDto> All()
    {
        try
        {
            // Save and Delete call Load directly while already holding this lock.
            lock (_gate)
            {
                return Load();
            }
        }
        catch { return new List<ReportPackDto>(); }
    }

    /// <summary>
    /// No locking or error handling of its own; every caller must already hold `_gate` and handle
    /// exceptions. A missing file or a JSON `null` both read as an empty list.
    /// </summary>
    private List<ReportPackDto> Load() =>
        File.Exists(_filePath)
            ? (JsonSerializer.Deserialize<List<ReportPackDto>>(File.ReadAllText(_filePath), Json) ?? new List<ReportPackDto>())
            : new List<ReportPackDto>();

    /// <summary>
    /// Ids match case-insensitively, the same rule `Save` and `Delete` use to replace and remove
    /// packs.
    /// </summary>
    public ReportPackDto? Get(string id) => All().FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Create-or-update by id (assigns an id when missing).</summary>
    public ReportPackDto Save(ReportPackDto pack)
    {
        // Fills gaps before storing: a blank id becomes a new 32-hex-digit GUID, a blank name
        // becomes "Pack", and a null or empty kind list becomes just Summary.
        var normalized = pack with
        {
            Id = string.IsNullOrWhiteSpace(pack.Id) ? Guid.NewGuid().ToString("N") : pack.Id,
            Name = string.IsNullOrWhiteSpace(pack.Name) ? "Pack" : pack.Name,
            Kinds = pack.Kinds is { Count: > 0 } ? pack.Kinds : new[] { ReportKind.Summary },
        };
        lock (_gate)
        {
            // Removing any pack with the same id before adding makes this an upsert; an updated
            // pack moves to the end of the stored list.
            var list = Load().Where(p => !string.Equals(p.Id, normalized.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            list.Add(normalized);
            Persist(list);
        }
        return normalized;
    }

    public void Delete(string id)
    {
        lock (_gate)
        {
            Persist(Load().Where(p => !string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)).ToList());
        }
    }

    private void Persist(List<ReportPackDto> list)
    {
        var dir = Path.GetDirectoryName(_filePath);
        // Creates the parent directory on first save so a fresh path works without setup.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(list, Json));
    }
}
