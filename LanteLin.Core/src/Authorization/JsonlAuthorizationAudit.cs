using System.Text.Json;

namespace LanteLin.Core.Authorization;

/// <summary>
/// Append-only JSONL <see cref="IAuthorizationAudit"/> with a bounded history.
/// </summary>
public sealed class JsonlAuthorizationAudit : IAuthorizationAudit
{
    /// <summary>Entries retained once trimming has run.</summary>
    public const int MaxRetained = 10000;

    /// <summary>
    /// How far the file may exceed <see cref="MaxRetained"/> before it is rewritten. Trimming only
    /// past this watermark amortises the rewrite to once per 2000 appends while still bounding the file.
    /// </summary>
    private const int HighWatermark = 12000;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string _file;
    private readonly Func<DateTimeOffset> _nowUtc;
    private readonly int _maxRetained;
    private readonly int _highWatermark;
    private readonly SemaphoreSlim _mutex = new(1, 1);

    /// <summary>Live line count, so trimming can be decided without re-reading the file.</summary>
    private int _count = -1;

    public JsonlAuthorizationAudit(
        string filePath, Func<DateTimeOffset>? nowUtc = null,
        int? maxRetained = null, int? highWatermark = null)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Path is required.", nameof(filePath));
        _file = Path.GetFullPath(filePath);
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
        _maxRetained = maxRetained ?? MaxRetained;
        // Nothing checks that the watermark is at least maxRetained; if it is smaller, every
        // append past it starts a trim attempt.
        _highWatermark = highWatermark ?? HighWatermark;
    }

    public async Task<bool> AppendAsync(AuthorizationAuditEvent auditEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);

        string line;
        // Serializing before taking the mutex keeps that work outside the lock.
        try { line = JsonSerializer.Serialize(auditEvent, Json); }
        catch { return false; } // audit is diagnostic; it never throws into the caller

        // Cancellation while waiting throws here, before the try, so the mutex is never released
        // without having been acquired.
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            await File.AppendAllTextAsync(_file, line + "\n", cancellationToken).ConfigureAwait(false);

            // Track the count cheaply; only when the count is unknown do one read. Trimming then runs
            // once the count exceeds the HIGH watermark, not on every append.
            if (_count < 0) _count = await CountLinesAsync(cancellationToken).ConfigureAwait(false) - 1;
            _count++;
            // With the defaults, the first trim runs at 12001 lines and cuts the file back to
            // 10000, so the next one comes 2001 appends later.
            if (_count > _highWatermark)
                await TrimAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // Any failure, including a cancelled write, reports false, and _count may then be left
            // out of step with the file.
            return false; // best-effort, deliberately
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task<IReadOnlyList<AuthorizationAuditEvent>> ReadAsync(int max, CancellationToken cancellationToken)
    {
        if (max <= 0) return Array.Empty<AuthorizationAuditEvent>();

        // Take the same mutex AppendAsync uses, so a concurrent trim cannot hand this read a
        // half-trimmed view.
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_file)) return Array.Empty<AuthorizationAuditEvent>();

            var lines = await File.ReadAllLinesAsync(_file, cancellationToken).ConfigureAwait(false);
            var parsed = new List<AuthorizationAuditEvent>();
            foreach (var l in lines)
            {
                if (string.IsNullOrWhiteSpace(l)) continue;
                AuthorizationAuditEvent? ev = null;
                try { ev = JsonSerializer.Deserialize<AuthorizationAuditEvent>(l, Json); }
                catch { /* skip a malformed line rather than masking the whole history */ }
                if (ev is not null) parsed.Add(ev);
            }
            parsed.Reverse(); // newest first
            // GetRange keeps the newest entries because the list was reversed just above.
            return parsed.Count > max ? parsed.GetRange(0, max) : parsed;
        }
        finally
        {
            _mutex.Release();
        }
    }

    private async Task<int> CountLinesAsync(CancellationToken ct)
    {
        try
        {
            var lines = await File.ReadAllLinesAsync(_file, ct).ConfigureAwait(false);
            return lines.Count(l => !string.IsNullOrWhiteSpace(l));
        }
        catch { return 0; }
    }

    /// <summary>Rewrites the file to the newest <see cref="_maxRetained"/> entries.</summary>
    private async Task TrimAsync(CancellationToken ct)
    {
        try
        {
            var all = (await File.ReadAllLinesAsync(_file, ct).ConfigureAwait(false))
                .Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            // Fixes a count that had drifted high without rewriting the file.
            if (all.Count <= _maxRetained) { _count = all.Count; return; } // not actually over
            var keep = all.GetRange(all.Count - _maxRetained, _maxRetained);
            var temp = _file + ".tmp-" + Guid.NewGuid().ToString("N");
            // Written to a temp file and then moved into place, so a failure partway leaves the
            // full log intact.
            await File.WriteAllTextAsync(temp, string.Join('\n', keep) + "\n", ct).ConfigureAwait(false);
            File.Move(temp, _file, overwrite: true);
            _count = _maxRetained;
        }
        catch { /* best-effort */ }
    }
}
