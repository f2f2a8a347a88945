/*
 * Dispatches data protection requests to the shredder, the two folder scanners and the shred
 * audit. Every method runs synchronously and wraps its result in a completed task. A shred's
 * outcome name is stored in the audit with a timestamp from the injected clock, and the same name
 * goes back to the caller. History reads clamp the requested count before asking the audit.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.DataProtection;

/// <summary>
/// Routes the data protection commands. Every shred attempt, refused ones included, is written to
/// the shred audit; the two finders only report paths and counts.
/// </summary>
public sealed class DataProtectionCommandHandler : IDataProtectionCommandHandler
{
    /// <summary>
    /// Upper bound for history reads: a request for 0 or a negative count still gets 1 entry, and
    /// 10,000 gets 500.
    /// </summary>
    public const int MaxHistory = 500;

    private readonly FileShredder _shredder;
    private readonly SensitiveFileScanner _sensitive;
    private readonly PiiScanner _pii;
    private readonly IShredAudit _audit;
    private readonly Func<DateTimeOffset> _nowUtc;

    public DataProtectionCommandHandler(FileShredder shredder, SensitiveFileScanner sensitive, PiiScanner pii, IShredAudit audit, Func<DateTimeOffset>? nowUtc = null)
    {
        _shredder = shredder ?? throw new ArgumentNullException(nameof(shredder));
        _sensitive = sensitive ?? throw new ArgumentNullException(nameof(sensitive));
        _pii = pii ?? throw new ArgumentNullException(nameof(pii));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        // Defaults to the system UTC clock; a caller can pass a fixed clock so audit timestamps
        // are predictable.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<ShredFileResponse> ShredAsync(ShredFileRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ShredResult result = _shredder.Shred(request.Path, request.Passes);
        // Appended for every result the shredder returns, Refused and NotFound included, before
        // the response is built.
        _audit.Append(new ShredAuditRecord(_nowUtc(), result.Outcome.ToString(), result.Path));
        return Task.FromResult(new ShredFileResponse(result.Outcome.ToString(), result.Path, result.Detail));
    }

    public Task<GetShredHistoryResponse> GetShredHistoryAsync(GetShredHistoryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ShredAuditItemDto[] items = _audit.Read(Math.Clamp(request.Max, 1, MaxHistory))
            .Select(r => new ShredAuditItemDto(r.TimestampUtc, r.Outcome, r.Path))
            .ToArray();
        return Task.FromResult(new GetShredHistoryResponse(items));
    }

    public Task<ScanSensitiveFilesResponse> ScanSensitiveAsync(ScanSensitiveFilesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The scan runs on the calling thread; the token is passed on so the walk can stop between
        // files.
        return Task.FromResult(_sensitive.Scan(request.Folder, cancellationToken));
    }

    public Task<ScanPiiResponse> ScanPiiAsync(ScanPiiRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(_pii.Scan(request.Folder, cancellationToken));
    }
}
