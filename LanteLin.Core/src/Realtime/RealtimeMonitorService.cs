namespace LanteLin.Core.Realtime;

/// <summary>
/// Watches the configured folders with <see cref="FileSystemWatcher"/> and feeds
/// <see cref="Queue"/>: excluded paths are dropped, bursts on one path are coalesced by the
/// <see cref="RealtimeDebouncer"/>, repeats inside the dedupe window are dropped by the
/// <see cref="RealtimeDedupeCache"/>, and the queue's caps apply backpressure. A watcher whose
/// buffer overflows triggers a bounded rescan of its folder; a watcher that fails is restarted
/// after a <see cref="RealtimeBackoff"/> delay.
/// </summary>
public sealed class RealtimeMonitorService : IDisposable
{
    private readonly RealtimeConfiguration _config;
    private readonly RealtimeDebouncer _debouncer;
    private readonly RealtimeDedupeCache _dedupe;
    private readonly RealtimeBackoff _backoff;
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly object _gate = new();
    private Timer? _pump;
    private int _rescanning;
    private bool _disposed;

    public RealtimeMonitorService(RealtimeConfiguration config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        Queue = new RealtimeEventQueue(config.MaxQueueItems, config.MaxQueuedBytes);
        Metrics = new RealtimeMetrics();
        _debouncer = new RealtimeDebouncer(config.DebounceWindow);
        _dedupe = new RealtimeDedupeCache(config.DedupeWindow);
        _backoff = new RealtimeBackoff(config.BackoffBase, config.BackoffMax);
    }

    public RealtimeEventQueue Queue { get; }

    public RealtimeMetrics Metrics { get; }

    /// <summary>True while at least one folder is being watched.</summary>
    public bool IsRunning
    {
        get { lock (_gate) return !_disposed && _watchers.Count > 0; }
    }

    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Missing folders are skipped; they are not created on the user's behalf.
            foreach (var folder in _config.WatchedFolders.Where(Directory.Exists))
            {
                _watchers.Add(CreateWatcher(folder));
            }

            _pump ??= new Timer(_ => Pump(DateTimeOffset.UtcNow), null, _config.PumpInterval, _config.PumpInterval);
        }
    }

    /// <summary>Records one observed change; the pump releases it once it has settled.</summary>
    private void Observe(string path, RealtimeEventKind kind)
    {
        Metrics.IncObserved();
        if (_config.IsExcluded(path))
        {
            Metrics.IncExcluded();
            return;
        }

        _debouncer.Notify(new RealtimeEvent(path, kind, DateTimeOffset.UtcNow, RealtimeEventSourceKind.FileSystemWatcher, SizeOf(path)));
    }

    /// <summary>Moves settled events into the queue, dropping repeats inside the dedupe window.</summary>
    private void Pump(DateTimeOffset now)
    {
        foreach (var ev in _debouncer.CollectSettled(now))
        {
            if (!_dedupe.TryMarkSeen(ev.Path, now))
            {
                Metrics.IncDeduped();
                continue;
            }

            Enqueue(ev);
        }

        Metrics.SetQueueState(Queue.Count, Queue.QueuedBytes);
    }

    private void Enqueue(RealtimeEvent ev)
    {
        switch (Queue.TryEnqueue(ev))
        {
            case EnqueueResult.Enqueued:
                Metrics.IncEnqueued();
                if (Queue.Count >= _config.MaxQueueItems * _config.QueueHighWaterFraction)
                    Metrics.IncQueuePressure();
                break;
            case EnqueueResult.QueueFull:
                Metrics.IncDroppedQueueFull();
                break;
            case EnqueueResult.ByteCapExceeded:
                Metrics.IncDroppedByteCap();
                break;
        }
    }

    private FileSystemWatcher CreateWatcher(string folder)
    {
        var watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = _config.IncludeSubdirectories,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            InternalBufferSize = 64 * 1024,
        };
        watcher.Created += (_, e) => Observe(e.FullPath, RealtimeEventKind.Created);
        watcher.Changed += (_, e) => Observe(e.FullPath, RealtimeEventKind.Changed);
        watcher.Renamed += (_, e) => Observe(e.FullPath, RealtimeEventKind.Renamed);
        watcher.Error += (_, e) => OnError(watcher, folder, e.GetException());
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    private void OnError(FileSystemWatcher watcher, string folder, Exception error)
    {
        if (error is InternalBufferOverflowException)
        {
            // Changes were lost: look at the folder's files again instead.
            Metrics.IncWatcherOverflow();
            _ = Task.Run(() => Rescan(folder));
            return;
        }

        // The watcher stopped (for example the folder went away): replace it after a back-off.
        var delay = _backoff.Next();
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay).ConfigureAwait(false);
            lock (_gate)
            {
                if (_disposed || !_watchers.Remove(watcher)) return;
                watcher.Dispose();
                if (!Directory.Exists(folder)) return;
                try
                {
                    _watchers.Add(CreateWatcher(folder));
                    Metrics.IncSourceRestart();
                    _backoff.Reset();
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
                {
                    // The folder stays unwatched; status reports the monitor as degraded once none is left.
                }
            }
        });
    }

    private void Rescan(string folder)
    {
        if (Interlocked.CompareExchange(ref _rescanning, 1, 0) != 0)
        {
            Metrics.IncRescanSkipped();
            return;
        }

        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = _config.IncludeSubdirectories, IgnoreInaccessible = true };
            long submitted = 0;
            foreach (var file in Directory.EnumerateFiles(folder, "*", options).Take(_config.MaxRescanItems))
            {
                if (_config.IsExcluded(file)) continue;
                Enqueue(new RealtimeEvent(file, RealtimeEventKind.Changed, DateTimeOffset.UtcNow, RealtimeEventSourceKind.OverflowRescan, SizeOf(file)));
                submitted++;
            }

            Metrics.AddRescanSubmitted(submitted);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The folder vanished or became unreadable mid-rescan; the watcher's own error path handles it.
        }
        finally
        {
            Interlocked.Exchange(ref _rescanning, 0);
        }
    }

    private static long SizeOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pump?.Dispose();
            foreach (var watcher in _watchers)
            {
                watcher.Dispose();
            }

            _watchers.Clear();
        }
    }
}
