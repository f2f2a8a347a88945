using LanteLin.Contracts;

namespace LanteLin.Core.Communication;

/// <summary>
/// JSONL-backed channel audit log — one entry per line. Best-effort on the
/// write path: persistence must never break a response.
/// </summary>
public sealed class JsonChannelAuditStore : IChannelAuditStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonChannelAuditStore(string path) => _path = path;

    public async Task AppendAsync(CommAuditEntryDto entry, CancellationToken cancellationToken)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string line = IpcJson.Serialize(entry) + Environment.NewLine;

            // The semaphore serialises appends within this instance; a cancelled wait lands in the
            // catch below and the entry is not written.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await File.AppendAllTextAsync(_path, line, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Release is only reached after a successful wait, so the count never exceeds one.
                _gate.Release();
            }
        }
        catch
        {
            // Audit is best-effort and must never break a response.
        }
    }

    public async Task<IReadOnlyList<CommAuditEntryDto>> ReadAsync(int max, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(_path)) return Array.Empty<CommAuditEntryDto>();
            string[] lines = await File.ReadAllLinesAsync(_path, cancellationToken).ConfigureAwait(false);

            // Newest last in the file; return the most recent `max` entries
            // newest-first.
            var result = new List<CommAuditEntryDto>();
            // Scanning backwards stops after max valid entries; a zero or negative max returns an
            // empty list.
            for (int i = lines.Length - 1; i >= 0 && result.Count < max; i--)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                // Deserialising blank or corrupt lines is skipped, and they do not count toward
                // max.
                try { result.Add(IpcJson.Deserialize<CommAuditEntryDto>(lines[i])); }
                catch { /* corrupt line — dropped */ }
            }
            return result;
        }
        catch
        {
            return Array.Empty<CommAuditEntryDto>();
        }
    }
}
