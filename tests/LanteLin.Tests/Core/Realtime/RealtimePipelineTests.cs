/*
 * Covers the realtime pipeline pieces one at a time and then together. The pieces are a debouncer
 * that holds a path until its events stop, a dedupe cache that suppresses repeats within a time
 * window, and a queue capped by item count and by bytes. The last test runs a monitor watching a
 * scratch folder, which feeds a consumer whose scan callback records the path it receives.
 */
using LanteLin.Core.Realtime;

namespace LanteLin.Tests.Core.Realtime;

public sealed class RealtimePipelineTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every event is a file-system-watcher Changed event; only the path, time and size vary.
    /// </summary>
    private static RealtimeEvent Ev(string path, DateTimeOffset at, long size = 1) =>
        new(path, RealtimeEventKind.Changed, at, RealtimeEventSourceKind.FileSystemWatcher, size);

    [Fact]
    public void Debouncer_releases_a_path_once_it_goes_quiet_with_its_latest_event()
    {
        var debouncer = new RealtimeDebouncer(TimeSpan.FromMilliseconds(500));
        debouncer.Notify(Ev(@"C:\a.exe", T0, size: 1));
        // The upper-case path is expected to merge into the same pending entry, so paths compare
        // case-insensitively.
        debouncer.Notify(Ev(@"C:\A.EXE", T0.AddMilliseconds(400), size: 2));

        // At 800 ms only 400 ms have passed since the last event, under the 500 ms window; at 900
        // ms the path has been quiet for 500 ms, so it comes out once with the later size of 2.
        Assert.Empty(debouncer.CollectSettled(T0.AddMilliseconds(800)));
        Assert.Equal(2, Assert.Single(debouncer.CollectSettled(T0.AddMilliseconds(900))).SizeBytes);
        Assert.Equal(0, debouncer.PendingCount);
    }

    [Fact]
    public void Dedupe_drops_repeats_inside_the_window_and_queue_applies_its_caps()
    {
        var dedupe = new RealtimeDedupeCache(TimeSpan.FromMilliseconds(500));
        Assert.True(dedupe.TryMarkSeen("p", T0));
        // A case-different repeat 499 ms later is dropped, but one at exactly 500 ms is accepted,
        // so a gap equal to the window counts as outside it.
        Assert.False(dedupe.TryMarkSeen("P", T0.AddMilliseconds(499)));
        Assert.True(dedupe.TryMarkSeen("p", T0.AddMilliseconds(500)));

        var queue = new RealtimeEventQueue(maxItems: 2, maxBytes: 10);
        // An 11-byte event alone exceeds the 10-byte cap and is refused; two 4-byte events then
        // fit, and a third is refused by the two-item cap even at size zero.
        Assert.Equal(EnqueueResult.ByteCapExceeded, queue.TryEnqueue(Ev("big", T0, size: 11)));
        Assert.Equal(EnqueueResult.Enqueued, queue.TryEnqueue(Ev("a", T0, size: 4)));
        Assert.Equal(EnqueueResult.Enqueued, queue.TryEnqueue(Ev("b", T0, size: 4)));
        Assert.Equal(EnqueueResult.QueueFull, queue.TryEnqueue(Ev("c", T0, size: 0)));
    }

    [Fact]
    public async Task Monitor_feeds_a_written_file_to_the_consumer()
    {
        using var dir = new ScratchFolder();
        // Short debounce and pump intervals keep the wait well under the test's 10-second limit.
        var config = RealtimeConfiguration.Default with
        {
            WatchedFolders = [dir.Path],
            DebounceWindow = TimeSpan.FromMilliseconds(100),
            PumpInterval = TimeSpan.FromMilliseconds(50),
        };
        // Continuations run asynchronously, so the awaiting test does not resume on the consumer's
        // thread inside the callback.
        var scanned = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var monitor = new RealtimeMonitorService(config);
        using var consumer = new RealtimeScanConsumer(monitor.Queue, config, monitor.Metrics, (path, _) =>
        {
            scanned.TrySetResult(path);
            return Task.FromResult(new LanteLin.Core.Scanning.MergedVerdict(
                LanteLin.Engines.Abstractions.EngineOutcome.Threat, LanteLin.Contracts.ThreatCategory.Trojan, "T", 90, "fake"));
        });
        monitor.Start();
        consumer.Start();

        // The file is written only after both services have started, so the watcher can see it
        // appear.
        string file = dir.File("dropped.exe", "payload");

        Assert.Equal(file, await scanned.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The status is read from the live monitor, which must still report Active after an event
        // has passed through.
        var status = new RealtimeStatusProvider(config, monitor).GetStatus();
        Assert.Equal(LanteLin.Contracts.RealtimeMonitoringState.Active, status.MonitoringState);
    }
}
