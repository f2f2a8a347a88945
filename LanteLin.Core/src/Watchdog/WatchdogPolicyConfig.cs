namespace LanteLin.Core.Watchdog;

/// <summary>
/// Restart throttle for the watchdog: at most <see cref="MaxRestarts"/> restarts
/// within the sliding <see cref="Window"/>.
/// </summary>
public sealed record WatchdogPolicyConfig(int MaxRestarts, TimeSpan Window)
{
    /// <summary>
    /// Default allows 3 restarts per 10 minutes; a 4th stop inside that window backs off.
    /// </summary>
    public static WatchdogPolicyConfig Default { get; } = new(3, TimeSpan.FromMinutes(10));
}
