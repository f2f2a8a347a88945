using LanteLin.Contracts;

namespace LanteLin.Core.Watchdog;

/// <summary>
/// Read-only watchdog/restart audit history. Clamps the requested max to
/// 1..<see cref="MaxAllowed"/>. Returns sanitized action/time/status/detail
/// only — no file contents, paths, secrets, or keys. Does not influence scanning.
/// </summary>
public sealed class WatchdogHistoryCommandHandler : IWatchdogHistoryCommandHandler
{
    public const int MaxAllowed = 500;

    private readonly IWatchdogAudit _audit;

    public WatchdogHistoryCommandHandler(IWatchdogAudit audit)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
    }

    public Task<GetWatchdogHistoryResponse> GetHistoryAsync(GetWatchdogHistoryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Zero or negative requests return one record rather than none; requests above 500 are
        // capped at 500.
        var max = Math.Clamp(request.Max, 1, MaxAllowed);
        // Items come newest first because the store reverses file order; an unreadable store
        // yields an empty list rather than an error.
        var items = _audit.Read(max)
            .Select(r => new WatchdogHistoryItemDto(r.TimestampUtc, r.Action, r.ObservedState, r.Detail))
            .ToArray();

        return Task.FromResult(new GetWatchdogHistoryResponse(items));
    }
}
