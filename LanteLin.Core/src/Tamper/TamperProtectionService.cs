/*
 * Checks protected assets for tampering. It fingerprints every asset, then either diffs the
 * content-baselined subset against the stored baseline or saves a fresh baseline when none is
 * loaded. It then inspects each ACL target and rolls drift and ACL results into a posture. The
 * finished result is kept as the last result under a lock.
 */
using LanteLin.Core.Hosting;

namespace LanteLin.Core.Tamper;

/// <summary>
/// Lightweight integrity monitor: fingerprints the protected asset set, diffs
/// against a local baseline (established on first run), and assesses path
/// permissions. First scan always establishes the baseline and reports zero
/// drift. No network, no cloud, no payload transmission.
/// </summary>
public sealed class TamperProtectionService : ITamperProtectionService
{
    private readonly ITamperAssetProvider _assets;
    private readonly ITamperFingerprinter _fingerprinter;
    private readonly TamperBaselineStore _baseline;
    private readonly IAclInspector _aclInspector;
    private readonly IReadOnlyList<string> _aclTargets;
    private readonly IServiceLog _log;
    private readonly Func<DateTimeOffset> _nowUtc;
    /// <summary>
    /// Guards only _last. Scans are not serialized, so concurrent scans each run fully and the last
    /// to finish wins.
    /// </summary>
    private readonly object _gate = new();
    private TamperScanResult? _last;

    public TamperProtectionService(
        ITamperAssetProvider assets,
        ITamperFingerprinter fingerprinter,
        TamperBaselineStore baseline,
        IAclInspector aclInspector,
        IReadOnlyList<string> aclTargets,
        IServiceLog? log = null,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _assets = assets ?? throw new ArgumentNullException(nameof(assets));
        _fingerprinter = fingerprinter ?? throw new ArgumentNullException(nameof(fingerprinter));
        _baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
        _aclInspector = aclInspector ?? throw new ArgumentNullException(nameof(aclInspector));
        // A null target list means no ACL checks, so the posture then rests on drift alone.
        _aclTargets = aclTargets ?? Array.Empty<string>();
        _log = log ?? NullServiceLog.Instance;
        // Falls back to the system UTC clock when none is supplied; used only for the result
        // timestamp.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public TamperScanResult? LastResult
    {
        get { lock (_gate) { return _last; } }
    }

    public async Task<TamperScanResult> ScanAsync(CancellationToken cancellationToken)
    {
        var assetList = await _assets.GetAssetsAsync(cancellationToken).ConfigureAwait(false);
        var current = new List<TamperAssetFingerprint>(assetList.Count);
        foreach (var a in assetList)
        {
            // Cancellation here comes before any baseline write, so a cancelled scan leaves the
            // stored baseline untouched.
            cancellationToken.ThrowIfCancellationRequested();
            current.Add(_fingerprinter.Fingerprint(a));
        }

        var load = _baseline.Load();
        IReadOnlyList<TamperChange> changes;
        TamperBaselineState baselineState;
        string? message = null;

        switch (load.Status)
        {
            case TamperBaselineLoadStatus.Loaded:
                // Compare only the content-baselined subset. Other categories are reported in the
                // scan but not drift-diffed. Diff both sides through the same filter so neither
                // generates phantom changes.
                var baselinedBefore = new List<TamperAssetFingerprint>(load.Entries.Where(e => TamperAssetPolicy.IsContentBaselined(e.Category)));
                var baselinedAfter = new List<TamperAssetFingerprint>(current.Where(f => TamperAssetPolicy.IsContentBaselined(f.Category)));
                // Both lists pass through the same category filter. A non-baselined asset that
                // appears or vanishes therefore never counts as a change.
                changes = TamperDiff.Compare(baselinedBefore, baselinedAfter);
                baselineState = TamperBaselineState.Compared;
                // The message stays null when nothing changed.
                message = changes.Count > 0 ? $"{changes.Count} protected-asset change(s) detected since baseline." : null;
                break;

            case TamperBaselineLoadStatus.Corrupt:
                // Safe rebuild: never invent changes from a corrupt baseline.
                _baseline.Save(current);
                changes = Array.Empty<TamperChange>();
                baselineState = TamperBaselineState.Recreated;
                message = "Tamper baseline was corrupt and has been safely rebuilt.";
                _log.Warn("[TamperProtection] Baseline corrupt; rebuilt from current asset fingerprints.");
                break;

            // Any load status other than Loaded or Corrupt is treated as a first run: zero changes
            // and no drift finding.
            default: // Missing
                _baseline.Save(current);
                changes = Array.Empty<TamperChange>();
                baselineState = TamperBaselineState.Established;
                message = "Tamper baseline established.";
                break;
        }

        var aclResults = new List<(string, TamperAclStatus)>(_aclTargets.Count);
        foreach (var target in _aclTargets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TamperAclStatus status;
            // An inspector exception becomes Unknown, so one failing path does not abort the scan.
            // It still shows up as an Unknown finding.
            try { status = _aclInspector.Inspect(target); }
            catch { status = TamperAclStatus.Unknown; }
            aclResults.Add((target, status));
        }

        // Changes are always empty after an established or rebuilt baseline, so only ACL results
        // can raise concerns on those scans.
        var posture = TamperPostureEvaluator.Evaluate(changes.Count, aclResults);
        var result = new TamperScanResult(current, changes, baselineState, posture, _nowUtc(), message);

        // Set only after a scan completes. A cancelled or throwing scan leaves the previous result
        // in place.
        lock (_gate) { _last = result; }
        _log.Info($"[TamperProtection] Scan complete: {current.Count} asset(s), {changes.Count} change(s), "
            + $"baseline {baselineState}, posture {posture.Status}.");

        return result;
    }
}
