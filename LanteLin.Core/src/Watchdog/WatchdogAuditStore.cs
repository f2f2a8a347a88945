using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Core.Watchdog;

/// <summary>
/// JSONL watchdog audit store (one <see cref="WatchdogAuditRecord"/> per line).
/// Shared by the watchdog (writer) and the service (reader) via a configurable path.
/// Appends and reads are serialized by a local lock to avoid corrupting the file.
/// All operations fail soft — an unwritable/unreadable store never throws into the
/// watchdog or the request path. Nothing here touches file contents or scanning behavior.
/// </summary>
public sealed class WatchdogAuditStore : IWatchdogAudit
{
    private readonly string _filePath;
    private readonly object _gate = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public WatchdogAuditStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Audit file path is required.", nameof(filePath));
        }

        // Resolved once so a later change of the current directory cannot redirect appends.
        _filePath = Path.GetFullPath(filePath);
    }

    public void Append(WatchdogAuditRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var line = JsonSerializer.Serialize(record, Json) + Environment.NewLine;
            // The lock only serializes threads in this process; the directory is created outside
            // it.
            lock (_gate)
            {
                File.AppendAllText(_filePath, line);
            }
        }
        catch
        {
            // Fail soft: the audit trail must never crash the watchdog or service.
        }
    }

    public IReadOnlyList<WatchdogAuditRecord> Read(int max)
    {
        // Zero or negative max returns empty without touching the file.
        if (max <= 0)
        {
            return Array.Empty<WatchdogAuditRecord>();
        }

        try
        {
            if (!File.Exists(_filePath))
            {
                return Array.Empty<WatchdogAuditRecord>();
            }

            string[] lines;
            lock (_gate)
            {
                // Only the read is locked; parsing runs after release so appenders are not held
                // up.
                lines = File.ReadAllLines(_filePath);
            }

            var records = new List<WatchdogAuditRecord>();
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    var rec = JsonSerializer.Deserialize<WatchdogAuditRecord>(line, Json);
                    if (rec is not null)
                    {
                        records.Add(rec);
                    }
                }
                catch
                {
                    // Skip a corrupt line; keep the rest.
                }
            }

            // Assumes append order is chronological; the newest entries are kept when the list is
            // truncated to max.
            records.Reverse(); // newest first
            return records.Count > max ? records.GetRange(0, max) : records;
        }
        catch
        {
            return Array.Empty<WatchdogAuditRecord>();
        }
    }
}
