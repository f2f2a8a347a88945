/*
 * Keeps shred audit records as one JSON object per line in a file and reads them back
 * newest-first. Append creates the folder, writes under a lock that Read also takes, and swallows
 * I/O failures. Read skips blank or unparsable lines, reverses file order and caps the count.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.DataProtection;

/// <summary>Content-free shred audit record — only the path, outcome and time.</summary>
public sealed record ShredAuditRecord(DateTimeOffset TimestampUtc, string Outcome, string Path);

public sealed class ShredAuditStore : IShredAudit
{
    private readonly string _filePath;
    private readonly object _gate = new();

    public ShredAuditStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Audit file path is required.", nameof(filePath));
        // The path is resolved to a full path once here, so a later change of working directory
        // does not move the audit file.
        _filePath = System.IO.Path.GetFullPath(filePath);
    }

    public void Append(ShredAuditRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            var dir = System.IO.Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            // Within one instance, this lock keeps concurrent appends from interleaving lines and
            // keeps a read from seeing a half-written line.
            lock (_gate)
            {
                System.IO.File.AppendAllText(_filePath, JsonSerializer.Serialize(record) + Environment.NewLine);
            }
        }
        catch { /* audit is best-effort; never fatal */ }
    }

    public IReadOnlyList<ShredAuditRecord> Read(int max)
    {
        // A zero or negative max returns an empty list without opening the file.
        if (max <= 0) return Array.Empty<ShredAuditRecord>();
        try
        {
            if (!System.IO.File.Exists(_filePath)) return Array.Empty<ShredAuditRecord>();
            string[] all;
            lock (_gate) { all = System.IO.File.ReadAllLines(_filePath); }
            var records = new List<ShredAuditRecord>();
            foreach (var line in all)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try { var r = JsonSerializer.Deserialize<ShredAuditRecord>(line); if (r is not null) records.Add(r); }
                catch { /* a corrupt line is skipped */ }
            }
            // If the file holds A, B, C in order and max is 2, reversing gives C, B, A, and
            // GetRange returns C, B.
            records.Reverse();
            return records.Count > max ? records.GetRange(0, max) : records;
        }
        catch { return Array.Empty<ShredAuditRecord>(); }
    }
}
