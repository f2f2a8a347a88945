/*
 * Stores web-protection events in a JSON Lines file, one serialized record per line. Append adds
 * records and Read returns them newest first. A per-instance lock keeps a write and a read from
 * overlapping, and neither method lets a file error escape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Core.WebProtection;

public sealed record WebProtectionAuditRecord(DateTimeOffset TimestampUtc, string Action, string RiskLevel, string Host, string Detail);

public sealed class WebProtectionAuditStore : IWebProtectionAudit
{
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly object _gate = new();

    public WebProtectionAuditStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Audit file path is required.", nameof(filePath));
        }
        // Resolved once to an absolute path, so later changes to the working directory do not move
        // the file.
        _filePath = Path.GetFullPath(filePath);
    }

    public void Append(WebProtectionAuditRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            string? directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The line is built before the lock is taken, so the lock covers only the file write.
            string line = JsonSerializer.Serialize(record, Json) + Environment.NewLine;
            lock (_gate)
            {
                // AppendAllText opens, writes and closes the file on each call; the lock only
                // coordinates callers that share this instance.
                File.AppendAllText(_filePath, line);
            }
        }
        catch
        {
            // Audit is best-effort; never break navigation over it.
        }
    }

    public IReadOnlyList<WebProtectionAuditRecord> Read(int max)
    {
        if (max <= 0)
        {
            // A max of zero or less returns nothing without touching the file.
            return Array.Empty<WebProtectionAuditRecord>();
        }
        try
        {
            if (!File.Exists(_filePath))
            {
                return Array.Empty<WebProtectionAuditRecord>();
            }
            string[] lines;
            lock (_gate)
            {
                lines = File.ReadAllLines(_filePath);
            }
            List<WebProtectionAuditRecord> records = new();
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    WebProtectionAuditRecord? record = JsonSerializer.Deserialize<WebProtectionAuditRecord>(line, Json);
                    if (record is not null)
                    {
                        records.Add(record);
                    }
                }
                catch
                {
                    // Skip a malformed line.
                }
            }
            // Lines are in append order, so reversing puts the latest first; with 700 records and
            // a max of 500, the newest 500 are returned.
            records.Reverse();
            return records.Count > max ? records.GetRange(0, max) : records;
        }
        catch
        {
            // Any read failure yields an empty history.
            return Array.Empty<WebProtectionAuditRecord>();
        }
    }
}
