namespace LanteLin.Core.WebProtection;

/// <summary>How recently the browser extension was heard from; the name is shown to the UI.</summary>
public enum ExtensionHealthState
{
    NeverSeen,
    Connected,
    Stale,
}

/// <summary>
/// Remembers the last heartbeat of the browser extension for this service session. A contact older
/// than the stale window reads as Stale.
/// </summary>
public sealed class ExtensionHealthTracker
{
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

    private readonly Func<DateTimeOffset> _nowUtc;
    private long _lastContactTicks;

    public ExtensionHealthTracker(Func<DateTimeOffset>? nowUtc = null)
    {
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public DateTimeOffset? LastContactUtc
    {
        get
        {
            long ticks = Interlocked.Read(ref _lastContactTicks);
            return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    public ExtensionHealthState State => LastContactUtc is not { } last
        ? ExtensionHealthState.NeverSeen
        : _nowUtc() - last <= StaleAfter ? ExtensionHealthState.Connected : ExtensionHealthState.Stale;

    public void RecordContact() => Interlocked.Exchange(ref _lastContactTicks, _nowUtc().UtcTicks);
}
