/*
 * Stores USB audit records as a JSON-lines file, one serialized record per line, and reads them
 * back newest first. Append and Read take the same per-instance lock, so calls through one
 * instance never write and read the file at once; two instances on the same path do not share it.
 * I/O failures never reach the caller: Append drops the record and Read returns an empty list.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Usb;

/// <summary>
/// Append-only JSON-lines audit log for USB events. Best-effort: I/O failures are
/// swallowed so auditing never breaks the caller.
/// </summary>
public sealed class UsbAuditStore : IUsbAudit
{
    private readonly string _filePath;
    private readonly object _gate = new();

    public UsbAuditStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("path required", nameof(filePath));
        }
        // The path is resolved once here, so later changes to the working directory do not move
        // the log.
        _filePath = Path.GetFullPath(filePath);
    }

    public void Append(UsbAuditRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            // GetDirectoryName gives null or empty for a bare root, and then there is no folder to
            // create.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            lock (_gate)
            {
                File.AppendAllText(_filePath, JsonSerializer.Serialize(record) + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    /// <summary>Returns up to <paramref name="max"/> entries, newest first.</summary>
    public IReadOnlyList<UsbAuditRecord> Read(int max)
    {
        // A zero or negative max returns empty without touching the disk.
        if (max <= 0)
        {
            return Array.Empty<UsbAuditRecord>();
        }
        try
        {
            if (!File.Exists(_filePath))
            {
                return Array.Empty<UsbAuditRecord>();
            }

            string[] lines;
            lock (_gate)
            {
                // Only the read is under the lock; parsing works on the copied lines.
                lines = File.ReadAllLines(_filePath);
            }

            var records = new List<UsbAuditRecord>();
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    var record = JsonSerializer.Deserialize<UsbAuditRecord>(line);
                    if (record is not null)
                    {
                        records.Add(record);
                    }
                }
                catch
                {
                    // Skip malformed lines.
                }
            }

            // The file holds records oldest first in append order, so reversing puts the newest
            // first. With 700 good lines and max 500, GetRange keeps the newest 500.
            records.Reverse();
            return records.Count > max ? records.GetRange(0, max) : records;
        }
        catch
        {
            return Array.Empty<UsbAuditRecord>();
        }
    }
}
