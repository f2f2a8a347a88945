using LanteLin.Contracts;

namespace LanteLin.Core.Watchdog;

/// <summary>What the watchdog does about the observed service state.</summary>
public enum WatchdogDecision
{
    None,
    Restart,
    BackOff,
}

/// <summary>Append-only watchdog history.</summary>
public interface IWatchdogAudit
{
    void Append(WatchdogAuditRecord record);
    IReadOnlyList<WatchdogAuditRecord> Read(int max);
}

/// <summary>The watchdog history command.</summary>
public interface IWatchdogHistoryCommandHandler
{
    Task<GetWatchdogHistoryResponse> GetHistoryAsync(GetWatchdogHistoryRequest request, CancellationToken cancellationToken);
}
