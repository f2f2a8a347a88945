using LanteLin.Contracts;

namespace LanteLin.Core.Realtime;

/// <summary>
/// Builds the <see cref="RealtimeStatusDto"/> the app shows: whether real-time protection is
/// configured on, whether the monitor is watching (Active) or started but watching nothing
/// (Degraded), its counters, and the script-protection (AMSI) detail line.
/// </summary>
public sealed class RealtimeStatusProvider
{
    private readonly RealtimeConfiguration _config;
    private readonly RealtimeMonitorService? _monitor;
    private readonly Func<long>? _behaviorAlerts;
    private readonly Func<string>? _detail;

    /// <param name="monitor">Null when real-time protection is off or failed to start.</param>
    /// <param name="behaviorAlerts">Count of behaviour alerts; null when no behaviour monitor runs.</param>
    /// <param name="detail">Script-protection (AMSI) state text.</param>
    public RealtimeStatusProvider(
        RealtimeConfiguration config,
        RealtimeMonitorService? monitor,
        Func<long>? behaviorAlerts = null,
        Func<string>? detail = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _monitor = monitor;
        _behaviorAlerts = behaviorAlerts;
        _detail = detail;
    }

    public RealtimeStatusDto GetStatus()
    {
        var state = _monitor is null
            ? RealtimeMonitoringState.NotRunning
            : _monitor.IsRunning ? RealtimeMonitoringState.Active : RealtimeMonitoringState.Degraded;
        var m = _monitor?.Metrics.Snapshot();
        var metrics = new RealtimeMetricsDto(
            QueueDepth: m?.QueueDepth ?? 0,
            QueueBytes: m?.QueuedBytes ?? 0,
            ScansCompleted: m?.ScansRun ?? 0,
            ThreatsFound: m?.ThreatsHandled ?? 0,
            SuspiciousEvents: m?.SuspiciousAdvisory ?? 0,
            BehaviorAlerts: _behaviorAlerts?.Invoke() ?? 0);
        return new RealtimeStatusDto(
            RealtimeEnabled: _config.RealtimeEnabled,
            MonitoringState: state,
            Metrics: metrics,
            AmsiState: _detail?.Invoke() ?? "unavailable");
    }
}

/// <summary>The real-time status command of the control pipe.</summary>
public interface IRealtimeStatusCommandHandler
{
    Task<GetRealtimeStatusResponse> GetAsync(GetRealtimeStatusRequest request, CancellationToken cancellationToken);
}

/// <summary>Answers the real-time status command from a <see cref="RealtimeStatusProvider"/>.</summary>
public sealed class RealtimeStatusCommandHandler : IRealtimeStatusCommandHandler
{
    private readonly RealtimeStatusProvider _provider;

    public RealtimeStatusCommandHandler(RealtimeStatusProvider provider) =>
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    public Task<GetRealtimeStatusResponse> GetAsync(GetRealtimeStatusRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(new GetRealtimeStatusResponse(_provider.GetStatus()));
}
