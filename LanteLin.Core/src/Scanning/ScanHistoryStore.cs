/*
 * Stores finished scan runs and answers history queries. The in-memory store only appends. The
 * JSON store reads its file once when constructed and keeps the list in memory. On each record it
 * drops the earliest entries past a cap and rewrites the whole file. The command handler takes a
 * snapshot from any store, sorts it newest first and caps the count.
 */
using System.Text.Json;
using Contracts = LanteLin.Contracts;
using LanteLin.Contracts;

namespace LanteLin.Core.Scanning;

/// <summary>Persists completed scan run records.</summary>
public interface IScanHistoryStore
{
    void Record(Contracts.ScanRunRecord run);

    IReadOnlyList<Contracts.ScanRunRecord> List();
}

public sealed class InMemoryScanHistoryStore : IScanHistoryStore
{
    private readonly object _gate = new();
    private readonly List<Contracts.ScanRunRecord> _runs = new();

    public void Record(Contracts.ScanRunRecord run)
    {
        ArgumentNullException.ThrowIfNull(run);
        lock (_gate)
            _runs.Add(run);
    }

    public IReadOnlyList<Contracts.ScanRunRecord> List()
    {
        lock (_gate)
            return _runs.ToArray();
    }
}

public sealed class JsonScanHistoryStore : IScanHistoryStore
{
    private readonly string _path;
    private readonly int _maxEntries;
    private readonly List<Contracts.ScanRunRecord> _runs;
    private readonly object _gate = new();

    public JsonScanHistoryStore(string path, int maxEntries = 500)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        // A cap of zero or less falls back to 500, so the cap never drops every entry.
        _maxEntries = maxEntries > 0 ? maxEntries : 500;
        _runs = Load(_path);
    }

    public void Record(Contracts.ScanRunRecord run)
    {
        ArgumentNullException.ThrowIfNull(run);
        lock (_gate)
        {
            _runs.Add(run);
            // Entries are kept in recording order, so removing from index 0 keeps the latest ones.
            // For example, with a cap of 500 and 501 runs, one run is removed.
            if (_runs.Count > _maxEntries)
                _runs.RemoveRange(0, _runs.Count - _maxEntries);
            // Saving inside the lock stops two records from interleaving their file writes. If the
            // write fails, the error is swallowed and the run stays only in memory.
            Save();
        }
    }

    public IReadOnlyList<Contracts.ScanRunRecord> List()
    {
        lock (_gate)
            return _runs.ToArray();
    }

    private static List<Contracts.ScanRunRecord> Load(string path)
    {
        try
        {
            // A missing file, a file that deserializes to null, or any read or parse error each
            // give an empty history.
            if (File.Exists(path))
            {
                var runs = JsonSerializer.Deserialize<List<Contracts.ScanRunRecord>>(
                    File.ReadAllText(path), IpcJson.Options);
                if (runs != null)
                    return runs;
            }
        }
        catch
        {
            // Corrupt history should not block the engine.
        }

        return new List<Contracts.ScanRunRecord>();
    }

    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(_path, JsonSerializer.Serialize(_runs, IpcJson.Options));
        }
        catch
        {
            // History is best-effort.
        }
    }
}

public sealed class ScanHistoryCommandHandler : IScanHistoryCommandHandler
{
    private readonly IScanHistoryStore _store;

    public ScanHistoryCommandHandler(IScanHistoryStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public Task<Contracts.GetScanHistoryResponse> GetScanHistoryAsync(
        Contracts.GetScanHistoryRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A MaxCount of zero or less means the default of 200.
        var max = request.MaxCount > 0 ? request.MaxCount : 200;
        var runs = _store.List()
            .OrderByDescending(r => r.StartedAt)
            .Take(max)
            .ToArray();

        return Task.FromResult(new Contracts.GetScanHistoryResponse(runs));
    }
}
