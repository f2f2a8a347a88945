using LanteLin.Core.Hosting;

namespace LanteLin.Core.Watchdog;

/// <summary>
/// Runs ONE fail-safe watchdog observation: queries the service state and asks
/// <see cref="WatchdogPolicy"/> whether to restart (only when Stopped + Automatic),
/// issuing at most one sanitized restart and auditing the outcome. Best-effort
/// throughout — it never throws and never touches scan/detection logic. Restart
/// history is read from the audit store, so the throttle survives watchdog restarts.
/// </summary>
public sealed class WatchdogRunner
{
    private readonly IServiceController _controller;
    private readonly IWatchdogAudit _audit;
    private readonly Func<bool> _isAutomaticStart;
    private readonly WatchdogPolicyConfig _config;
    private readonly Func<DateTimeOffset> _nowUtc;

    public WatchdogRunner(
        IServiceController controller,
        IWatchdogAudit audit,
        Func<bool> isAutomaticStart,
        WatchdogPolicyConfig? config = null,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _isAutomaticStart = isAutomaticStart ?? throw new ArgumentNullException(nameof(isAutomaticStart));
        _config = config ?? WatchdogPolicyConfig.Default;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Performs one observation. Returns the decision made (for tests/diagnostics);
    /// the watchdog ignores it. Never throws.
    /// </summary>
    public async Task<WatchdogDecision> RunOnceAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A throwing controller falls to the outer catch and yields None with no audit record.
            var info = _controller.GetStatus();
            var state = info.State;

            if (state == ServiceState.Running)
            {
                // Running is not audited, so the audit file grows only on abnormal observations.
                return WatchdogDecision.None; // healthy: no audit noise
            }

            if (state is ServiceState.NotInstalled or ServiceState.Indeterminate)
            {
                // Never auto-start these; just surface the (possibly transient) condition.
                _audit.Append(Record(state == ServiceState.NotInstalled ? "ServiceNotInstalled" : "Indeterminate",
                    state, info.Detail));
                return WatchdogDecision.None;
            }

            // Failure to read the start type counts as not automatic, which makes the policy
            // return None and the run audit Skipped rather than restart.
            var automatic = SafeIsAutomatic();
            // Only the newest 100 records are considered. Because every non-running observation
            // also appends a record, frequent NotInstalled, BackOff or Skipped entries can push
            // older Restarted entries out of this window and weaken the throttle. Only successful
            // restarts count; RestartFailed does not.
            var restarts = _audit.Read(100)
                .Where(r => string.Equals(r.Action, "Restarted", StringComparison.Ordinal))
                .Select(r => r.TimestampUtc)
                .ToList();

            var decision = WatchdogPolicy.Decide(state, automatic, restarts, _nowUtc(), _config);

            switch (decision)
            {
                case WatchdogDecision.Restart:
                    // An exception from RestartAsync, including cancellation, skips the audit
                    // append and is swallowed by the outer catch.
                    var result = await _controller.RestartAsync(cancellationToken).ConfigureAwait(false);
                    _audit.Append(result.Success
                        ? Record("Restarted", state, "Service was stopped; watchdog restarted it.")
                        : Record("RestartFailed", state, result.Error));
                    break;

                case WatchdogDecision.BackOff:
                    _audit.Append(Record("BackOff", state,
                        $"Service stopped but already restarted {_config.MaxRestarts}+ times in "
                        + $"{_config.Window.TotalMinutes:0} min — not restarting (possible deliberate stop)."));
                    break;

                // Decide only returns None here when the start type is not automatic, since
                // non-Stopped states are handled above or by the policy.
                default:
                    _audit.Append(Record("Skipped", state,
                        "Service is stopped but its start type is not Automatic; not restarting."));
                    break;
            }

            return decision;
        }
        catch
        {
            // Fail soft: a watchdog error must never crash the process or affect scanning.
            return WatchdogDecision.None;
        }
    }

    private bool SafeIsAutomatic()
    {
        try
        {
            return _isAutomaticStart();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each record reads the clock separately, so its timestamp may differ slightly from the now
    /// used by the policy.
    /// </summary>
    private WatchdogAuditRecord Record(string action, ServiceState state, string? detail) =>
        new(_nowUtc(), action, state.ToString(), detail);
}
