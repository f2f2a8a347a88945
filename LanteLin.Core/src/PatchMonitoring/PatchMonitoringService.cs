/*
 * Builds one patch report per ScanAsync call. The installed apps are read first, then each version
 * provider is asked in list order, and the first provider to name an app keeps it. An optional CVE
 * provider adds per-app counts, then each app is classified and the coverage totals are counted
 * from the sorted findings. If the app reader, a provider or the CVE lookup fails, the failure is
 * logged and replaced by an empty or Unavailable result so the scan still completes; cancellation
 * is not caught. The finished report is kept for LastResult.
 */
using LanteLin.Core.Hosting;
using LanteLin.Core.VulnAssessment.Intelligence;

namespace LanteLin.Core.PatchMonitoring;

/// <summary>
/// Lookup-only patch monitoring: compares each installed app with the first recommendation the
/// providers give (in order: vendor feed first, curated baseline as fallback). Behind a fresh
/// recommendation is Outdated; behind one older than the stale window is BaselineStale. CVE counts
/// are attached when a CVE provider answers. Nothing is installed or changed.
/// </summary>
public sealed class PatchMonitoringService : IPatchMonitoringService
{
    /// <summary>Recommendations older than this no longer prove an app outdated.</summary>
    public static readonly TimeSpan DefaultStaleAfter = TimeSpan.FromDays(180);

    private readonly IInstalledSoftwareProvider _installed;
    /// <summary>
    /// List order is priority order: a later provider cannot replace a version an earlier one
    /// already gave for the same app.
    /// </summary>
    private readonly IReadOnlyList<IRecommendedVersionProvider> _providers;
    private readonly TimeSpan _staleAfter;
    private readonly IServiceLog _log;
    /// <summary>
    /// Injectable clock; read once per scan and once more by nothing else, so tests can pin the
    /// stale-window arithmetic.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc;
    private readonly IPatchCveProvider? _cve;
    /// <summary>
    /// Volatile so a reader of LastResult on another thread sees the most recently assigned report
    /// reference.
    /// </summary>
    private volatile PatchReport? _last;

    public PatchMonitoringService(
        IInstalledSoftwareProvider installed,
        IReadOnlyList<IRecommendedVersionProvider> providers,
        TimeSpan? staleAfter = null,
        IServiceLog? log = null,
        Func<DateTimeOffset>? nowUtc = null,
        IPatchCveProvider? cve = null)
    {
        _installed = installed ?? throw new ArgumentNullException(nameof(installed));
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _staleAfter = staleAfter ?? DefaultStaleAfter;
        _log = log ?? NullServiceLog.Instance;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
        // Null means no CVE lookup at all; the report then has no "cve" provider row and every
        // finding has zero counts.
        _cve = cve;
    }

    public PatchReport? LastResult => _last;

    public async Task<PatchReport> ScanAsync(CancellationToken cancellationToken)
    {
        // One instant for the whole scan, shared by every Classify call and by ScannedAtUtc.
        var now = _nowUtc();
        IReadOnlyList<InstalledApp> apps;
        string? message = null;
        try
        {
            apps = await _installed.GetAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On failure the scan goes on with no apps, so the report has zero findings and
            // carries the message below.
            _log.Warn($"[Patch] Installed software could not be read: {ex.Message}");
            apps = Array.Empty<InstalledApp>();
            message = "Installed software could not be read.";
        }

        // Keys ignore case, so a recommendation for "chrome" is found for an installed app named
        // "Chrome".
        var recommended = new Dictionary<string, RecommendedVersion>(StringComparer.OrdinalIgnoreCase);
        var providers = new List<PatchProviderStatusInfo>();
        foreach (var provider in _providers)
        {
            RecommendedVersionResult result;
            try
            {
                result = await provider.GetRecommendedAsync(apps, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Warn($"[Patch] Provider {provider.Name} failed: {ex.Message}");
                // A throwing provider is recorded as Unavailable with no versions, and the next
                // provider is still asked.
                result = new RecommendedVersionResult(PatchProviderStatus.Unavailable, new Dictionary<string, RecommendedVersion>());
            }

            // Every provider gets a status row, in list order, whether or not it answered.
            providers.Add(new PatchProviderStatusInfo(provider.Name, result.Status));
            // TryAdd keeps the first value: if winget gives 1.2 and a later baseline gives 1.5 for
            // the same app, 1.2 is used.
            foreach (var (name, version) in result.Versions)
                recommended.TryAdd(name, version);
        }

        // Stays Unavailable, with no summaries, when the CVE call throws; the warning is logged
        // and the row still shows Unavailable.
        var cve = PatchCveResult.Unavailable;
        if (_cve is not null)
        {
            try
            {
                cve = await _cve.GetAsync(apps, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Warn($"[Patch] CVE lookup failed: {ex.Message}");
            }

            providers.Add(new PatchProviderStatusInfo("cve", cve.Status));
        }

        var findings = apps
            .Select(app => Assess(app, recommended.GetValueOrDefault(app.Name), cve, now))
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Each finding has exactly one of the five statuses, so the last five counts add up to
        // Total and Tracked equals Total minus NotTracked.
        var coverage = new PatchCoverage(
            Total: findings.Length,
            Tracked: findings.Count(f => f.Status != PatchStatus.NotTracked),
            UpToDate: findings.Count(f => f.Status == PatchStatus.UpToDate),
            Outdated: findings.Count(f => f.Status == PatchStatus.Outdated),
            BaselineStale: findings.Count(f => f.Status == PatchStatus.BaselineStale),
            NotTracked: findings.Count(f => f.Status == PatchStatus.NotTracked),
            Unknown: findings.Count(f => f.Status == PatchStatus.Unknown));

        var report = new PatchReport(findings, coverage, providers, now, message);
        // Set only when a scan runs to the end; a cancelled scan leaves the previous report in
        // place.
        _last = report;
        _log.Info($"[Patch] Scan complete: {coverage.Total} app(s), {coverage.Outdated} outdated, {coverage.BaselineStale} stale.");
        return report;
    }

    private PatchFinding Assess(InstalledApp app, RecommendedVersion? rec, PatchCveResult cve, DateTimeOffset now)
    {
        // An app without a CVE summary gets Assessed false and zero counts.
        var summary = cve.Summaries.GetValueOrDefault(app.Name);
        var status = Classify(app.Version, rec, now, _staleAfter);
        return new PatchFinding(
            app.Name,
            app.Version,
            rec?.Version,
            status,
            rec?.Source ?? "none",
            rec?.AsOf,
            summary?.Assessed ?? false,
            summary?.CveCount ?? 0,
            summary?.KnownExploitedCount ?? 0);
    }

    /// <summary>
    /// No recommendation is NotTracked; an unparseable version is Unknown; at or above the
    /// recommendation is UpToDate; below it is Outdated, or BaselineStale when the recommendation
    /// is older than the stale window.
    /// </summary>
    public static PatchStatus Classify(string installedVersion, RecommendedVersion? rec, DateTimeOffset now, TimeSpan staleAfter)
    {
        if (rec is null) return PatchStatus.NotTracked;
        if (!SoftwareVersion.TryParse(installedVersion, out var installed)
            || !SoftwareVersion.TryParse(rec.Version, out var recommended))
            return PatchStatus.Unknown;
        if (installed >= recommended) return PatchStatus.UpToDate;
        // Example with a 180-day window: installed 1.2, recommended 1.5 stated 200 days ago gives
        // BaselineStale; stated 30 days ago gives Outdated. Exactly 180 days is not greater, so it
        // is still Outdated.
        return now - rec.AsOf > staleAfter ? PatchStatus.BaselineStale : PatchStatus.Outdated;
    }
}
