/*
 * Checks BootTimeProtectionService, which records a session with the kernel driver facts seen at
 * the first status check of a boot and serves those records as history. Every service instance
 * here gets the same JSONL store path, so successive instances stand for service restarts that
 * share the recorded evidence.
 */
using LanteLin.Contracts;
using LanteLin.Core.BootTime;

namespace LanteLin.Tests.Core.BootTime;

public sealed class BootSessionEvidenceTests : IDisposable
{
    private static readonly DateTimeOffset Boot = new(2026, 3, 1, 7, 0, 0, TimeSpan.Zero);
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    private sealed class Env(BootEnvironmentInfo info) : IBootEnvironment { public BootEnvironmentInfo Read() => info; }
    private sealed class FixedProbe(KernelBootFacts facts) : IKernelBootProbe { public KernelBootFacts Probe() => facts; }

    /// <summary>
    /// Only the boot time and the kernel facts vary; the start mode is always Boot.
    /// </summary>
    private BootTimeProtectionService Service(DateTimeOffset bootTime, KernelBootFacts facts)
        => new(new Env(new BootEnvironmentInfo(BootStartMode.Boot, bootTime)), new FixedProbe(facts),
            new JsonBootSessionEvidenceStore(Path.Combine(_dir.Path, "BootTime", "boot-sessions.jsonl")));

    private static async Task<BootTimeStatusDto> Status(BootTimeProtectionService s)
        => (await s.GetStatusAsync(new GetBootTimeStatusRequest(), CancellationToken.None)).Status;

    [Fact]
    public async Task The_first_check_of_each_boot_is_recorded_once_and_read_back_newest_first()
    {
        var noDriver = new KernelBootFacts(false, false, false, false, null);
        var first = await Status(Service(Boot, noDriver));
        // A service restart in the same boot sees a boot time that jittered by a few milliseconds.
        var again = await Status(Service(Boot.AddMilliseconds(7), noDriver));
        // Boot times 7 ms apart map to one session.
        Assert.Equal(first.BootSessionId, again.BootSessionId);
        Assert.True(first.Degraded);
        // Without the driver the status is degraded, and continuity cannot be established.
        Assert.Equal(BootCoverageContinuity.Unknown, first.Continuity);

        // All four flags are true, with a time 20 seconds after this boot.
        var driver = new KernelBootFacts(true, true, true, true, Boot.AddDays(1).AddSeconds(20));
        var next = Service(Boot.AddDays(1), driver);
        var nextStatus = await Status(next);
        var history = (await next.GetHistoryAsync(new GetBootSessionHistoryRequest(), CancellationToken.None)).Sessions;

        Assert.True(nextStatus.EarlyStartReady);
        Assert.Equal(BootCoverageContinuity.Continuous, nextStatus.Continuity);
        // There are exactly two sessions, newest first: the restart within the first boot added no
        // record.
        Assert.Equal(new[] { nextStatus.BootSessionId, first.BootSessionId }, history.Select(h => h.BootSessionId));
        Assert.True(history[0].DriverAvailableAtFirstCheck && history[0].CallbackActiveAtFirstCheck);
        Assert.Equal(BootStartMode.Boot, history[1].StartMode);
        // The first session keeps what it saw at its first check, not the later driver state.
        Assert.False(history[1].DriverAvailableAtFirstCheck);
    }
}
