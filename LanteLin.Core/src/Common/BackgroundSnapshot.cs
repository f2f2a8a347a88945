namespace LanteLin.Core.Common;

/// <summary>
/// A value that is never computed on the reader's thread: <see cref="Get"/> returns
/// the current snapshot immediately and, when it is older than the TTL, starts at
/// most one background refresh. Built for probes that can block.
///
/// The first read returns the provided degraded snapshot synchronously and the
/// real answer lands shortly after.
/// </summary>
public sealed class BackgroundSnapshot<T> where T : class
{
    private readonly Func<T> _compute;
    private readonly TimeSpan _ttl;
    /// <summary>
    /// Read and written only through Volatile so a reader on another thread sees a fully published
    /// object.
    /// </summary>
    private T _current;
    /// <summary>
    /// Zero means no refresh has completed yet; afterwards it holds the UTC ticks of the last
    /// completion.
    /// </summary>
    private long _lastTicks;
    /// <summary>
    /// 1 while a refresh thread runs; the compare-exchange in Get lets only one caller start one.
    /// </summary>
    private int _refreshing;

    public BackgroundSnapshot(T degraded, Func<T> compute, TimeSpan ttl)
    {
        _current = degraded ?? throw new ArgumentNullException(nameof(degraded));
        _compute = compute ?? throw new ArgumentNullException(nameof(compute));
        _ttl = ttl;
    }

    /// <summary>Current snapshot (possibly the degraded seed); kicks a refresh when
    /// due. Never blocks.</summary>
    public T Get()
    {
        long ticks = Interlocked.Read(ref _lastTicks);
        // A never-warm snapshot is always due, so each Get keeps trying until the first refresh
        // finishes.
        bool due = ticks == 0
            || DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) >= _ttl;
        if (due && Interlocked.CompareExchange(ref _refreshing, 1, 0) == 0)
        {
            // A dedicated background thread instead of the thread pool, so a blocking probe
            // doesn't hold a pool thread and won't keep the process alive.
            var thread = new Thread(Refresh) { IsBackground = true, Name = "vg-snapshot-refresh" };
            thread.Start();
        }
        return Volatile.Read(ref _current);
    }

    /// <summary>True once the first background refresh has completed.</summary>
    public bool IsWarm => Interlocked.Read(ref _lastTicks) != 0;

    private void Refresh()
    {
        try
        {
            T fresh = _compute();
            // A null result leaves the previous snapshot in place, so readers never get null.
            if (fresh is not null) Volatile.Write(ref _current, fresh);
        }
        catch { /* keep the last good snapshot */ }
        finally
        {
            // Stamp completion either way so a throwing probe retries at the TTL
            // rate instead of spinning.
            Interlocked.Exchange(ref _lastTicks, DateTime.UtcNow.Ticks);
            // Cleared after the timestamp so the next caller sees the new time and doesn't start a
            // second refresh at once.
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }
}
