/*
 * Tests WatchdogPolicy.Decide, which decides whether to restart the service from its state, its
 * start mode and its recent restart times under the default config. Each case places the recent
 * restarts one minute apart before Now, plus one restart exactly ten minutes back.
 */
using LanteLin.Core.Hosting;
using LanteLin.Core.Watchdog;

namespace LanteLin.Tests.Core.Watchdog;

public sealed class WatchdogTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(ServiceState.Stopped, true, 2, WatchdogDecision.Restart)]
    [InlineData(ServiceState.Stopped, true, 3, WatchdogDecision.BackOff)]
    [InlineData(ServiceState.Stopped, false, 0, WatchdogDecision.None)]
    [InlineData(ServiceState.Running, true, 0, WatchdogDecision.None)]
    [InlineData(ServiceState.Indeterminate, true, 0, WatchdogDecision.None)]
    public void Restarts_only_a_stopped_automatic_service_within_the_throttle(ServiceState state, bool automatic, int recent, WatchdogDecision expected)
    {
        // One old restart outside the 10-minute window never counts.
        var restarts = Enumerable.Range(1, recent).Select(i => Now.AddMinutes(-i)).Append(Now.AddMinutes(-10)).ToArray();

        Assert.Equal(expected, WatchdogPolicy.Decide(state, automatic, restarts, Now, WatchdogPolicyConfig.Default));
    }
}
