using LanteLin.Core.Hosting;

namespace LanteLin.Core.Watchdog;

/// <summary>
/// Fail-safe restart policy for the user-session watchdog. Pure and deterministic
/// (no I/O, no clock). Only ever restarts the service while it is in the FIXED
/// <c>Stopped</c> state and the service is configured AUTOMATIC; throttles restarts
/// in a sliding time window so a service that crashes on startup cannot spin.
/// Indeterminate / NotInstalled states are NEVER auto-started (no blind salvaging).
/// </summary>
public static class WatchdogPolicy
{
    public static WatchdogDecision Decide(
        ServiceState state,
        bool isAutomaticStart,
        IReadOnlyList<DateTimeOffset> recentRestarts,
        DateTimeOffset nowUtc,
        WatchdogPolicyConfig config)
    {
        ArgumentNullException.ThrowIfNull(recentRestarts);
        ArgumentNullException.ThrowIfNull(config);

        // Both conditions must hold; any other state or a non-automatic start type returns None
        // before restart history is looked at.
        if (state != ServiceState.Stopped || !isAutomaticStart)
        {
            return WatchdogDecision.None;
        }

        // Strict less-than: a restart exactly Window old no longer counts. Future timestamps give
        // a negative age and always count. With the defaults, restarts 2, 5 and 9 minutes ago make
        // 3 in the window, so the result is BackOff.
        var inWindow = recentRestarts.Count(t => nowUtc - t < config.Window);
        return inWindow < config.MaxRestarts ? WatchdogDecision.Restart : WatchdogDecision.BackOff;
    }
}
