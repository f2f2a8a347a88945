using LanteLin.Core.Hosting;

namespace LanteLin.Core.Startup;

/// <summary>Debounced auto-rescan on persistence changes (anti-flood).
/// Watcher notifications release a semaphore; the loop drains all pending signals before and
/// after the debounce delay, so a burst of notifications results in a single rescan.
/// A signal that arrives during the scan is handled in the NEXT cycle.
/// A rescan exception never kills the loop; on cancel, stop promptly.</summary>
public sealed class StartupMonitor : IAsyncDisposable
{
    private readonly IStartupChangeWatcher _watcher;
    private readonly Func<CancellationToken, Task> _rescan;
    private readonly TimeSpan _debounce;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IServiceLog _log;
    /// <summary>
    /// Starts at zero, so the loop waits until the first watcher notification.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(initialCount: 0);
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public StartupMonitor(
        IStartupChangeWatcher watcher,
        Func<CancellationToken, Task> rescan,
        TimeSpan? debounce = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IServiceLog? log = null)
    {
        _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
        _rescan = rescan ?? throw new ArgumentNullException(nameof(rescan));
        // One second by default; the delay is injectable so timing can be driven without real
        // waits.
        _debounce = debounce ?? TimeSpan.FromSeconds(1);
        _delay = delay ?? ((ts, ct) => Task.Delay(ts, ct));
        _log = log ?? NullServiceLog.Instance;
    }

    public bool IsActive { get; private set; }

    /// <summary>Starts monitoring (non-blocking). A start failure DOES NOT break the service:
    /// IsActive=false and startup protection continues without live monitoring (pipe unaffected).</summary>
    public void Start()
    {
        try
        {
            // Created before the watcher starts so the loop token exists before any notification.
            _cts = new CancellationTokenSource();
            _watcher.Start(OnChanged);
            // Task.Run keeps Start non-blocking; the loop runs on the thread pool.
            _loop = Task.Run(() => LoopAsync(_cts.Token));
            IsActive = true;
            _log.Info("[StartupMonitor] Live monitoring started.");
        }
        catch (Exception ex)
        {
            IsActive = false;
            _log.Error("[StartupMonitor] Failed to start live monitoring; continuing without it (pipe unaffected).", ex);
        }
    }

    // Watcher notification (OS thread): release the signal.
    private void OnChanged()
    {
        // A notification after disposal would make Release throw on the OS thread; it is swallowed
        // instead.
        try { _signal.Release(); } catch { /* disposed */ }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _signal.WaitAsync(ct).ConfigureAwait(false); // wait for a signal
                Drain();                                           // consume any pending duplicates
                await _delay(_debounce, ct).ConfigureAwait(false); // debounce; signals during this window are drained below
                Drain();                                           // before the rescan: consume everything, scan runs once
                try
                {
                    await _rescan(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _log.Warn($"[StartupMonitor] auto-rescan failed: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException) { /* normal stop */ }
    }

    /// <summary>Consume all pending signals (nonblocking).</summary>
    private void Drain()
    {
        // Wait(0) never blocks; it decrements until the count is zero.
        while (_signal.Wait(0)) { }
    }

    public async Task StopAsync()
    {
        // Cancelled before stopping the watcher so the loop exits from its wait or delay.
        _cts?.Cancel();
        try { await _watcher.StopAsync().ConfigureAwait(false); } catch { }
        if (_loop is not null)
        {
            // Loop faults are ignored so stopping always completes and clears IsActive.
            try { await _loop.ConfigureAwait(false); } catch { }
            _loop = null;
        }
        IsActive = false;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // Disposed only after StopAsync awaited the loop, so the loop no longer uses the token.
        _cts?.Dispose();
        _signal.Dispose();
    }
}
