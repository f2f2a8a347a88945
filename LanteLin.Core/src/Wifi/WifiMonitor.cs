using LanteLin.Core.Hosting;

namespace LanteLin.Core.Wifi;

/// <summary>
/// Live Wi-Fi monitoring: scans at a fixed interval and keeps the recent changes that
/// <see cref="WifiChangeDetector"/> finds between successive scans. A failed scan never stops the
/// loop; a failed start leaves <see cref="IsActive"/> false.
/// </summary>
public sealed class WifiMonitor : IAsyncDisposable
{
    /// <summary>How many recent changes are kept.</summary>
    public const int MaxRecentChanges = 50;

    private readonly IWifiScanner _scanner;
    private readonly TimeSpan _interval;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IServiceLog _log;
    private readonly object _gate = new();
    private readonly List<WifiChange> _recent = new();
    private IReadOnlyList<WifiNetwork>? _previous;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public WifiMonitor(
        IWifiScanner scanner,
        TimeSpan interval,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IServiceLog? log = null)
    {
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        _interval = interval > TimeSpan.Zero ? interval : TimeSpan.FromMinutes(1);
        _delay = delay ?? ((ts, ct) => Task.Delay(ts, ct));
        _log = log ?? NullServiceLog.Instance;
    }

    public bool IsActive { get; private set; }

    /// <summary>The most recent changes, newest last.</summary>
    public IReadOnlyList<WifiChange> RecentChanges
    {
        get { lock (_gate) return _recent.ToArray(); }
    }

    /// <summary>Starts monitoring (non-blocking).</summary>
    public void Start()
    {
        try
        {
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => LoopAsync(_cts.Token));
            IsActive = true;
            _log.Info("[WifiMonitor] Live monitoring started.");
        }
        catch (Exception ex)
        {
            IsActive = false;
            _log.Error("[WifiMonitor] Failed to start live monitoring; continuing without it.", ex);
        }
    }

    /// <summary>Runs one scan and records the changes against the previous one.</summary>
    public async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        var data = await _scanner.ScanAsync(cancellationToken).ConfigureAwait(false);
        // An unreadable scan is not compared, so a WLAN outage does not show every network as removed.
        if (data.Status != WifiProviderStatus.Available) return;

        var current = data.AvailableNetworks;
        lock (_gate)
        {
            if (_previous is not null)
            {
                _recent.AddRange(WifiChangeDetector.Detect(_previous, current));
                if (_recent.Count > MaxRecentChanges) _recent.RemoveRange(0, _recent.Count - MaxRecentChanges);
            }

            _previous = current;
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await PollOnceAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _log.Warn($"[WifiMonitor] scan failed: {ex.Message}");
                }

                await _delay(_interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* normal stop */ }
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_loop is not null)
        {
            try { await _loop.ConfigureAwait(false); } catch { }
            _loop = null;
        }
        IsActive = false;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts?.Dispose();
    }
}
