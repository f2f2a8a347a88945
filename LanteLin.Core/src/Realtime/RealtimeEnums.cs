namespace LanteLin.Core.Realtime;

/// <summary>What happened to the file.</summary>
public enum RealtimeEventKind
{
    Created,
    Changed,
    Renamed,
}

/// <summary>Where a realtime event came from.</summary>
public enum RealtimeEventSourceKind
{
    /// <summary>An OS file-change notification.</summary>
    FileSystemWatcher,

    /// <summary>A rescan of a watched folder after the watcher's buffer overflowed.</summary>
    OverflowRescan,
}

/// <summary>Outcome of <see cref="RealtimeEventQueue.TryEnqueue"/>.</summary>
public enum EnqueueResult
{
    Enqueued,
    QueueFull,
    ByteCapExceeded,
}
