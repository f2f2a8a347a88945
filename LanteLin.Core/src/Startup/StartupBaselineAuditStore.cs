/*
 * Keeps an append-only JSON Lines audit file. Append serializes one record per line, with enums
 * written as names, and adds it to the end of the file. Read loads every line, parses each one on
 * its own and returns the newest first. A per-instance lock covers the file append and the
 * whole-file read, but separate instances or processes using the same path are not coordinated by
 * it. Apart from a null record, every failure is swallowed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Core.Startup;

/// <summary>
/// Append-only JSON Lines trail of startup-baseline changes. Best-effort: a write failure is
/// swallowed and a read failure gives an empty list; malformed lines are skipped.
/// </summary>
public sealed class StartupBaselineAuditStore : IStartupBaselineAudit
{
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly object _gate = new();

    public StartupBaselineAuditStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Audit file path is required.", nameof(filePath));
        // Resolved once to a full path, so a later change of working directory does not move the
        // file.
        _filePath = Path.GetFullPath(filePath);
    }

    public void Append(StartupBaselineAuditRecord record)
    {
        // A null record throws before the try block, unlike every other failure here.
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var line = JsonSerializer.Serialize(record, Json);
            lock (_gate)
            {
                File.AppendAllText(_filePath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Best-effort audit write.
        }
    }

    /// <summary>Newest first, at most <paramref name="max"/> records.</summary>
    public IReadOnlyList<StartupBaselineAuditRecord> Read(int max)
    {
        // A zero or negative max returns an empty list without touching the file.
        if (max <= 0) return Array.Empty<StartupBaselineAuditRecord>();
        try
        {
            if (!File.Exists(_filePath)) return Array.Empty<StartupBaselineAuditRecord>();
            string[] lines;
            lock (_gate)
            {
                lines = File.ReadAllLines(_filePath);
            }

            var parsed = new List<StartupBaselineAuditRecord>();
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var record = JsonSerializer.Deserialize<StartupBaselineAuditRecord>(line, Json);
                    if (record is not null) parsed.Add(record);
                }
                catch
                {
                }
            }

            // Lines are stored oldest first, in append order, so reversing and then taking max
            // yields the newest. For example, five records with max 2 return the fifth and then
            // the fourth.
            parsed.Reverse();
            return parsed.Take(max).ToArray();
        }
        catch
        {
            return Array.Empty<StartupBaselineAuditRecord>();
        }
    }
}
