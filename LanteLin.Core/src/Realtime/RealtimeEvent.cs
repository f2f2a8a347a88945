namespace LanteLin.Core.Realtime;

/// <summary>
/// A filesystem event observed by a realtime watcher. The pump dequeues
/// these and kicks off scan + quarantine work; the queue itself stays
/// allocation-light so a burst of installer activity doesn't starve the UI
/// thread.
/// </summary>
public sealed record RealtimeEvent(
    string Path,
    RealtimeEventKind Kind,
    DateTimeOffset ObservedUtc,
    RealtimeEventSourceKind Source,
    long SizeBytes);
