using LanteLin.Core.Quarantine;

namespace LanteLin.Core.Realtime;

/// <summary>
/// User-configurable knobs for the protective foreground realtime protection
/// service. Every numeric is bounded; defaults describe the v2.0 baseline.
/// </summary>
public sealed record RealtimeConfiguration
{
    /// <summary>
    /// Whether realtime protection arms on app startup. Default true. The
    /// service still requires a foreground process to be alive to arm its
    /// FileSystemWatchers; closing the app stops realtime.
    /// </summary>
    public bool RealtimeEnabled { get; init; } = true;

    /// <summary>
    /// Whether threats observed by the realtime engine are auto-quarantined
    /// as part of the same scan pass. Default false, which keeps realtime
    /// observe-only until the user enables it in Settings.
    /// </summary>
    public bool RealtimeAutoQuarantineEnabled { get; init; }

    /// <summary>
    /// Folder roots to watch. Defaults to the user's Downloads + Desktop +
    /// %TEMP%. The user can replace this list in Settings.
    /// </summary>
    public IReadOnlyList<string> WatchedFolders { get; init; } = DefaultWatchedFolders();

    /// <summary>
    /// Additional folder roots to exclude from realtime scanning. The
    /// LanteLin quarantine roots and the OS / Program Files trees are
    /// always excluded on top of this list.
    /// </summary>
    public IReadOnlyList<string> ExcludedFolders { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Maximum number of pending realtime events held in the queue. New
    /// events that exceed this cardinality are dropped with
    /// <see cref="EnqueueResult.QueueFull"/> rather than blocking the OS
    /// event dispatcher.
    /// </summary>
    public int MaxQueueItems { get; init; } = 10_000;

    /// <summary>
    /// Maximum total bytes charged by the queue (event metadata, not the
    /// underlying file contents). When a file-created event reports a
    /// SizeBytes, the queue charges that amount against this cap.
    /// </summary>
    public long MaxQueuedBytes { get; init; } = 500L * 1024 * 1024;

    /// <summary>
    /// Per-path debounce window. Events for the same path that arrive within
    /// this window of the last event are coalesced — the latest event wins
    /// and is used to trigger exactly one scan.
    /// </summary>
    public TimeSpan DebounceWindow { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Dedupe TTL. If a path has already been observed within this window
    /// (e.g. by the polling fallback AND by FileSystemWatcher), the second
    /// observation is skipped — the polling fallback must not create
    /// duplicate detections.
    /// </summary>
    public TimeSpan DedupeWindow { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Time the pump waits between drain passes when the queue is empty.
    /// </summary>
    public TimeSpan PumpInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Maximum concurrent scans the pump will dispatch. Bounds CPU spend
    /// under bursty installer activity.
    /// </summary>
    public int MaxConcurrentScans { get; init; } = 2;

    /// <summary>
    /// Maximum number of full-inspect items the pump will schedule per
    /// bounded rescan cycle. The overflow cycle picks up the next batch,
    /// so the queue still drains in finite time.
    /// </summary>
    public int MaxRescanItems { get; init; } = 5_000;

    /// <summary>
    /// Skip entirely-inspected files larger than this. Defaults to 64 MiB.
    /// </summary>
    public long MaxInspectFileSizeBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>
    /// Whether to enable the battery-aware mode (slower pump + bigger
    /// debounce + lower MaxConcurrentScans).
    /// </summary>
    public bool BatteryMode { get; init; }

    /// <summary>
    /// Delay inserted between scans while BatteryMode is on.
    /// </summary>
    public TimeSpan BatteryInterScanDelay { get; init; } = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Hard backoff trigger: when this many consecutive scan failures
    /// accumulate, the pump pauses for an exponentially growing window
    /// before retrying. A momentarily locked file recovers; an unreadable
    /// one (e.g. behind a kernel locker) keeps the pump quiet.
    /// </summary>
    public int ScanFailureBackoffThreshold { get; init; } = 5;

    /// <summary>
    /// Starting delay handed to the backoff schedule once the failure threshold is reached.
    /// </summary>
    public TimeSpan BackoffBase { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Cap on the growing backoff delay; later retries wait at most this long.
    /// </summary>
    public TimeSpan BackoffMax { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Visible backpressure: when the queue's outstanding count crosses
    /// this fraction of <see cref="MaxQueueItems"/>, the orchestrator
    /// surfaces a UI-visible state. The drop counter itself still ticks,
    /// but the user sees the warning before it's lost.
    /// </summary>
    public double QueueHighWaterFraction { get; init; } = 0.9;

    /// <summary>
    /// Whether to subscribe to subdirectory events. Default true.
    /// </summary>
    public bool IncludeSubdirectories { get; init; } = true;

    /// <summary>
    /// Explicit parameterless constructor so every property takes its initializer default.
    /// </summary>
    public RealtimeConfiguration() { }

    /// <summary>
    /// Default quarantine options for realtime scans — uses the
    /// <see cref="RealtimeAutoQuarantineEnabled"/> toggle and the canonical
    /// quarantine root.
    /// </summary>
    public QuarantineOptions ToQuarantineOptions(string quarantineRoot)
        => new(quarantineRoot, RealtimeAutoQuarantineEnabled);

    /// <summary>
    /// Whether a path should be excluded from realtime scanning altogether,
    /// without ever reaching the queue. Applied at the watcher subscription
    /// boundary AND at the pump in case a hostile path slips past.
    /// </summary>
    public bool IsExcluded(string path)
    {
        // Null, empty or whitespace paths count as excluded rather than throwing.
        if (string.IsNullOrWhiteSpace(path)) return true;
        string full;
        // A path that cannot be normalised is treated as excluded, so a malformed name never
        // reaches the queue.
        try { full = Path.GetFullPath(path); }
        catch { return true; }

        // Reject the engine's own restore-in-flight temp files at any depth.
        // They must NEVER be mistaken for quarantined malware and re-queued
        // for scanning.
        if (Path.GetFileName(full).Contains(".vgrestore-", StringComparison.OrdinalIgnoreCase)) return true;

        // Built-in roots are checked first, so user-supplied exclusions can only add to them and
        // never remove one.
        foreach (var ex in BuiltInExcludedRoots().Concat(ExcludedFolders))
        {
            if (IsUnder(full, ex)) return true;
        }
        return false;
    }

    private static IEnumerable<string> BuiltInExcludedRoots()
    {
        // Both possible LanteLin quarantine roots, then the OS and
        // Program Files trees.
        yield return QuarantinePaths.ProductionRoot;
        yield return QuarantinePaths.DevFallbackRoot;
        // GetFolderPath can return an empty string (for example SystemX86 on a 32-bit OS); IsUnder
        // ignores empty roots, so such an entry excludes nothing.
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.System);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    }

    private static bool IsUnder(string fullPath, string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        string rootFull;
        try { rootFull = Path.GetFullPath(root); }
        catch { return false; }

        // The root itself counts as under the root, so an event for the excluded folder is skipped
        // as well.
        if (string.Equals(fullPath, rootFull, StringComparison.OrdinalIgnoreCase))
            return true;

        // Appending the separator stops a root such as C:\Windows from matching a sibling such as
        // C:\WindowsApps.
        var prefix = rootFull.EndsWith(Path.DirectorySeparatorChar)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;
        // Comparison ignores case, matching Windows path semantics; a relative root is resolved
        // against the current directory by GetFullPath.
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> DefaultWatchedFolders()
    {
        var list = new List<string>();
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(user))
        {
            // Downloads is built from the profile path rather than a known-folder lookup, so a
            // relocated Downloads folder is not watched by default.
            list.Add(Path.Combine(user, "Downloads"));
        }
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (!string.IsNullOrEmpty(desktop))
        {
            list.Add(desktop);
        }
        // The temp folder is always added, so the default list is never empty even when the
        // profile and Desktop lookups fail.
        list.Add(Path.GetTempPath());
        return list;
    }

    /// <summary>Default-constructed configuration instance.</summary>
    public static RealtimeConfiguration Default { get; } = new();
}
