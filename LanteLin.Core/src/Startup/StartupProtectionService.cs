/*
 * Compares the autostart entries an enumerator returns against a baseline held in a store, and
 * keeps the latest scan result for callers on any thread. Scanning, accepting and resetting all
 * work on the same store. A scan diffs only when the baseline loads cleanly; otherwise it saves
 * the current entries as the new baseline. Accepting records the pending drift and then overwrites
 * the baseline, while resetting deletes it and clears the last result so the next scan starts
 * over. Every baseline write or delete also appends a record to an optional audit sink, whose
 * failures are swallowed.
 */
using LanteLin.Core.Hosting;

namespace LanteLin.Core.Startup;

/// <summary>
/// First real <see cref="IStartupProtectionService"/>: enumerates autostarts and
/// differences them against a persisted baseline. The first scan (or a corrupt
/// baseline) establishes/rebuilds the baseline and reports no drift.
///
/// The last result is read and written under a gate so it is visible across threads.
/// </summary>
public sealed class StartupProtectionService : IStartupProtectionService
{
    private readonly IAutostartEnumerator _enumerator;
    private readonly StartupBaselineStore _baseline;
    private readonly IStartupBaselineAudit? _audit;
    private readonly IServiceLog _log;
    /// <summary>
    /// Clock used for both result and audit timestamps; it can be replaced through the constructor
    /// and defaults to the system UTC time.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc;
    // Guarded by _gate (read and written under it) for cross-thread visibility.
    private StartupScanResult? _last;
    private readonly object _gate = new();

    public StartupProtectionService(
        IAutostartEnumerator enumerator,
        StartupBaselineStore baseline,
        IServiceLog? log = null,
        Func<DateTimeOffset>? nowUtc = null,
        IStartupBaselineAudit? audit = null)
    {
        _enumerator = enumerator ?? throw new ArgumentNullException(nameof(enumerator));
        _baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
        _audit = audit;
        _log = log ?? NullServiceLog.Instance;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public StartupScanResult? LastResult
    {
        get { lock (_gate) return _last; }
    }

    public async Task<StartupScanResult> ScanAsync(CancellationToken cancellationToken)
    {
        // Enumeration runs before the baseline is touched, so if it throws or is cancelled,
        // nothing is loaded or saved and the previous last result stays in place.
        var current = await _enumerator.EnumerateAsync(cancellationToken).ConfigureAwait(false);

        var loaded = _baseline.Load();
        IReadOnlyList<StartupChange> drift;
        StartupBaselineState state;
        string? note;
        switch (loaded.Status)
        {
            case BaselineLoadStatus.Loaded:
                drift = StartupDiff.Compare(loaded.Entries, current);
                state = StartupBaselineState.Compared;
                // For example, a drift of 3 gives "3 startup change(s) detected since baseline.",
                // while an empty drift leaves the note null.
                note = drift.Count > 0 ? $"{drift.Count} startup change(s) detected since baseline." : null;
                break;

            case BaselineLoadStatus.Corrupt:
                // Fail safe: never throw; rebuild from what is currently on disk.
                _baseline.Save(current);
                drift = Array.Empty<StartupChange>();
                state = StartupBaselineState.Recreated;
                note = "Startup baseline was corrupt and has been safely rebuilt.";
                _log.Warn("[StartupProtection] Baseline corrupt; rebuilt from current autostart entries.");
                WriteAudit(StartupBaselineAuditAction.Recreated, current.Count, "Baseline was corrupt and safely rebuilt.");
                break;

            // Any load status other than Loaded or Corrupt lands here and is treated as a missing
            // baseline.
            default: // NotFound (or defensive fallthrough): first run.
                _baseline.Save(current);
                drift = Array.Empty<StartupChange>();
                state = StartupBaselineState.Established;
                note = "Startup baseline established.";
                WriteAudit(StartupBaselineAuditAction.Established, current.Count, "Baseline established (first run / after reset).");
                break;
        }

        // The timestamp is taken after diffing and saving, so it marks when the scan finished.
        var result = new StartupScanResult(current, drift, state, _nowUtc(), note);
        lock (_gate) { _last = result; }
        _log.Info($"[StartupProtection] Scan complete: {current.Count} entr(ies), {drift.Count} change(s), baseline {state}.");
        return result;
    }

    public async Task<StartupScanResult> AcceptCurrentAsBaselineAsync(CancellationToken cancellationToken)
    {
        var current = await _enumerator.EnumerateAsync(cancellationToken).ConfigureAwait(false);

        // Capture the documented drift before promoting it into the baseline, so the
        // result and the audit trail both record exactly what was accepted.
        var previous = _baseline.Load();
        // A missing or corrupt baseline counts as no drift, so the audit note then reads "no
        // pending drift" even though the baseline is still overwritten below.
        IReadOnlyList<StartupChange> drift = previous.Status == BaselineLoadStatus.Loaded
            ? StartupDiff.Compare(previous.Entries, current)
            : Array.Empty<StartupChange>();

        _baseline.Save(current);

        WriteAudit(StartupBaselineAuditAction.Accepted, current.Count, DescribeDrift(drift));

        // Drift is empty and the state is Compared because the current entries now match the saved
        // baseline; the note keeps the accepted count.
        var result = new StartupScanResult(
            current,
            Array.Empty<StartupChange>(),
            StartupBaselineState.Compared,
            _nowUtc(),
            $"Baseline updated; {drift.Count} change(s) accepted as trusted.");
        lock (_gate) { _last = result; }
        _log.Info($"[StartupProtection] Baseline accepted: {current.Count} entr(ies), {drift.Count} change(s) promoted.");
        return result;
    }

    public Task ResetBaselineAsync(CancellationToken cancellationToken)
    {
        // Deletion happens before the audit write and the clearing of the last result, so a
        // throwing delete leaves both unchanged.
        _baseline.Delete();

        WriteAudit(StartupBaselineAuditAction.Reset, 0, "Baseline reset by operator; will be re-established on next scan.");

        // LastResult returns null from here until the next scan re-establishes the baseline.
        lock (_gate) { _last = null; }
        _log.Warn("[StartupProtection] Baseline reset; next scan will re-establish it.");
        return Task.CompletedTask;
    }

    // ---------- Persistent baseline audit (delegated to the store) ----------

    public IReadOnlyList<StartupBaselineAuditRecord> ReadAudit(int max)
        => _audit?.Read(max) ?? Array.Empty<StartupBaselineAuditRecord>();

    /// <summary>
    /// Each record is stamped with its own clock call, separate from the one used for the scan
    /// result.
    /// </summary>
    private void WriteAudit(StartupBaselineAuditAction action, int entryCount, string? note)
    {
        try { _audit?.Append(new StartupBaselineAuditRecord(_nowUtc(), action, entryCount, note)); }
        catch { /* audit is best-effort; never breaks a scan */ }
    }

    private static string DescribeDrift(IReadOnlyList<StartupChange> drift)
    {
        if (drift.Count == 0) return "Accepted current autostart entries as baseline (no pending drift).";
        // For example, two added entries and one modified entry give "Accepted 3 change(s) into
        // baseline: Added 2 · Removed 0 · Modified 1."
        return $"Accepted {drift.Count} change(s) into baseline: " +
               $"Added {Count(StartupChangeType.Added)} · " +
               $"Removed {Count(StartupChangeType.Removed)} · " +
               $"Modified {Count(StartupChangeType.Modified)}.";
        // Local helper that makes one LINQ pass over the drift per change type.
        int Count(StartupChangeType t) => drift.Count(c => c.Type == t);
    }
}
