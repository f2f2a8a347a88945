using LanteLin.Contracts;

namespace LanteLin.Core.Communication;

/// <summary>
/// JSON-lines store for per-message email audit rows. Appends are serialized with
/// an in-process semaphore; a torn tail line is skipped on replay, so a crash
/// mid-append never corrupts history.
/// </summary>
public sealed class JsonMailAuditStore : IMailAuditStore
{
    /// <summary>
    /// One JSON object per line; newest rows are at the end.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Serializes appends within this process only; other processes writing the same file are not
    /// coordinated.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonMailAuditStore(string path) => _path = path;

    public async Task AppendAsync(MailAuditEntryDto entry, CancellationToken cancellationToken)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            // A bare file name has no directory part, so creation is skipped.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string line = IpcJson.Serialize(entry) + Environment.NewLine;
            // Serialization runs before taking the gate so the lock covers only the file write.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { await File.AppendAllTextAsync(_path, line, cancellationToken).ConfigureAwait(false); }
            finally { _gate.Release(); }
        }
        catch { /* best-effort: auditing must never break the scan path */ }
    }

    /// <summary>
    /// Returns up to max rows, newest first; a missing or unreadable file gives an empty list
    /// rather than an error.
    /// </summary>
    public async Task<IReadOnlyList<MailAuditEntryDto>> ReadAsync(int max, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(_path)) return Array.Empty<MailAuditEntryDto>();
            var lines = await File.ReadAllLinesAsync(_path, cancellationToken).ConfigureAwait(false);
            var rows = new List<MailAuditEntryDto>();
            // Newest first; skip torn/undecodable lines.
            for (int i = lines.Length - 1; i >= 0 && rows.Count < max; i--)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                // A line that fails to parse, such as a half-written last line after a crash, is
                // skipped and reading goes on.
                try { rows.Add(IpcJson.Deserialize<MailAuditEntryDto>(lines[i])); } catch { }
            }
            return rows;
        }
        catch { return Array.Empty<MailAuditEntryDto>(); }
    }
}
