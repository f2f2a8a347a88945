namespace LanteLin.Core.Realtime;

/// <summary>
/// Bounded exponential backoff schedule: <c>base * factor^attempt</c> capped at
/// <c>max</c>. Each <see cref="Next"/> advances the sequence; <see cref="Reset"/>
/// returns it to the base. Used to back off realtime scanning when consecutive
/// transient scan failures suggest a persistently unreadable file or a
/// momentarily locked resource.
/// </summary>
public sealed class RealtimeBackoff
{
    private readonly TimeSpan _base;
    private readonly TimeSpan _max;
    private readonly double _factor;
    private int _attempt;

    public RealtimeBackoff(TimeSpan? baseDelay = null, TimeSpan? maxDelay = null, double factor = 2.0)
    {
        _base = baseDelay ?? TimeSpan.FromSeconds(1);
        _max = maxDelay ?? TimeSpan.FromSeconds(60);
        // A factor of 1.0 or less would never grow the delay (or would shrink it), so it falls
        // back to doubling.
        _factor = factor <= 1.0 ? 2.0 : factor;
    }

    public int Attempt => _attempt;

    public TimeSpan Next()
    {
        // With the defaults (1 s base, factor 2), successive calls return 1 s, 2 s, 4 s, 8 s, 16
        // s, 32 s, then 60 s from the seventh call on.
        double raw = _base.TotalMilliseconds * Math.Pow(_factor, _attempt);
        _attempt++;
        // Math.Pow can reach infinity after many attempts; Math.Min still clamps the result to
        // _max.
        return TimeSpan.FromMilliseconds(Math.Min(raw, _max.TotalMilliseconds));
    }

    public void Reset() => _attempt = 0;
}
