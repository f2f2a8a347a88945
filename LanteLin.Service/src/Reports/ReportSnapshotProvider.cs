/*
 * Builds a ReportDto for a requested ReportKind by reading data from the injected Core handlers
 * and turning it into titled sections of label/value rows. BuildAsync first gathers the edition,
 * security posture, device health, quarantine count and USB event count. It then hands off to a
 * kind-specific builder that does its own lookups, or to the Executive, Security or Compliance
 * builders that use those shared values. Lookups sit in try/catch blocks that replace a failed
 * call with null, zero, "Unknown" or an empty list, and many sections then swap an empty list for
 * a placeholder row. Handlers passed as factories are resolved on each build, and a null instance
 * is treated like a failed lookup.
 */
using LanteLin.Contracts;
using LanteLin.Core.AppInventory;
using LanteLin.Core.BootTime;
using LanteLin.Core.Baseline;
using LanteLin.Core.Detection;
using LanteLin.Core.DeviceHealth;
using LanteLin.Core.ExploitProtection;
using LanteLin.Core.KernelEvidence;
using LanteLin.Core.Licensing;
using LanteLin.Core.NetworkEvidence;
using LanteLin.Core.NetworkPrevention;
using LanteLin.Core.Privacy;
using LanteLin.Core.Quarantine;
using LanteLin.Core.Remediation;
using LanteLin.Core.Reports;
using LanteLin.Core.ScanIntelligence;
using LanteLin.Core.SystemSecurity;
using LanteLin.Core.Timeline;
using LanteLin.Core.Usb;

namespace LanteLin.Service.Reports;

/// <summary>
/// The <b>sole</b> data source behind every report — built from the existing Core handlers only. Every
/// lookup is wrapped and fails soft (a missing section never breaks the report), so report generation
/// can never disturb the real-time protection pipeline. Deterministic: no scanning, quarantine,
/// network or PC-setting change.
/// </summary>
public sealed class ReportSnapshotProvider : IReportSnapshotProvider
{
    /// <summary>
    /// These handlers are held directly and are required at construction. They are queried by the
    /// Safe* helpers and by the Inventory, Baseline, Privacy and ScanIntelligence builders.
    /// </summary>
    private readonly SystemSecurityCommandHandler _systemSecurity;
    private readonly DeviceHealthCommandHandler _deviceHealth;
    private readonly IQuarantineCommandHandler _quarantine;
    private readonly LicenseCommandHandler _license;
    private readonly UsbCommandHandler _usb;
    private readonly IApplicationInventoryProvider _appInventory;
    private readonly ISecurityBaselineCommandHandler _baseline;
    private readonly IBrowserPrivacyProvider _privacy;
    private readonly IScanIntelligenceProvider _detections;
    /// <summary>
    /// Factory fields are invoked inside each builder's try block on every build. Whatever the
    /// factory returns at that moment is used, and a factory that throws or returns null leads to
    /// that builder's fallback rows.
    /// </summary>
    private readonly Func<ITimelineCommandHandler> _timeline;
    private readonly Func<IRemediationCommandHandler> _remediation;
    private readonly Func<IExploitProtectionCommandHandler> _exploit;
    private readonly Func<IBootTimeProtectionCommandHandler> _bootTime;
    private readonly Func<IKernelEvidenceCommandHandler> _kernelEvidence;
    /// <summary>
    /// _detection feeds both the Detection report and the Rootkit report. The Rootkit builder
    /// filters the same findings by category prefix instead of using a handler of its own.
    /// </summary>
    private readonly Func<IDetectionCommandHandler> _detection;
    private readonly Func<INetworkEvidenceCommandHandler> _networkEvidence;
    /// <summary>
    /// _networkIds, _cloudReputation, _darkWeb and _parental share the IDetectionCommandHandler
    /// factory type with _detection, so they are told apart only by constructor position. Swapping
    /// those arguments at the call site would still compile and would put the wrong findings under
    /// a report's wording.
    /// </summary>
    private readonly Func<IDetectionCommandHandler> _networkIds;
    private readonly Func<INetworkPreventionCommandHandler> _networkPrevention;
    private readonly Func<IDetectionCommandHandler> _cloudReputation;
    private readonly Func<IDetectionCommandHandler> _darkWeb;
    private readonly Func<IDetectionCommandHandler> _parental;

    /// <summary>
    /// Each argument is null-checked and stored. Nothing is invoked here, so no handler or factory
    /// runs until BuildAsync is called.
    /// </summary>
    public ReportSnapshotProvider(SystemSecurityCommandHandler systemSecurity,
                                  DeviceHealthCommandHandler deviceHealth,
                                  IQuarantineCommandHandler quarantine,
                                  LicenseCommandHandler license,
                                  UsbCommandHandler usb,
                                  IApplicationInventoryProvider appInventory,
                                  ISecurityBaselineCommandHandler baseline,
                                  IBrowserPrivacyProvider privacy,
                                  IScanIntelligenceProvider detections,
                                  Func<ITimelineCommandHandler> timeline,
                                  Func<IRemediationCommandHandler> remediation,
                                  Func<IExploitProtectionCommandHandler> exploit,
                                  Func<IBootTimeProtectionCommandHandler> bootTime,
                                  Func<IKernelEvidenceCommandHandler> kernelEvidence,
                                  Func<IDetectionCommandHandler> detection,
                                  Func<INetworkEvidenceCommandHandler> networkEvidence,
                                  Func<IDetectionCommandHandler> networkIds,
                                  Func<INetworkPreventionCommandHandler> networkPrevention,
                                  Func<IDetectionCommandHandler> cloudReputation,
                                  Func<IDetectionCommandHandler> darkWeb,
                                  Func<IDetectionCommandHandler> parental)
    {
        // A null argument throws ArgumentNullException naming that parameter. The checks run in a
        // different order from the parameter list, so when several arguments are null, the first
        // one checked here (exploit) is the one reported.
        _exploit = exploit ?? throw new ArgumentNullException(nameof(exploit));
        _bootTime = bootTime ?? throw new ArgumentNullException(nameof(bootTime));
        _kernelEvidence = kernelEvidence ?? throw new ArgumentNullException(nameof(kernelEvidence));
        _detection = detection ?? throw new ArgumentNullException(nameof(detection));
        _networkEvidence = networkEvidence ?? throw new ArgumentNullException(nameof(networkEvidence));
        _networkIds = networkIds ?? throw new ArgumentNullException(nameof(networkIds));
        _networkPrevention = networkPrevention ?? throw new ArgumentNullException(nameof(networkPrevention));
        _cloudReputation = cloudReputation ?? throw new ArgumentNullException(nameof(cloudReputation));
        _darkWeb = darkWeb ?? throw new ArgumentNullException(nameof(darkWeb));
        _parental = parental ?? throw new ArgumentNullException(nameof(parental));
        _detections = detections ?? throw new ArgumentNullException(nameof(detections));
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        _remediation = remediation ?? throw new ArgumentNullException(nameof(remediation));
        _systemSecurity = systemSecurity ?? throw new ArgumentNullException(nameof(systemSecurity));
        _deviceHealth = deviceHealth ?? throw new ArgumentNullException(nameof(deviceHealth));
        _quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _usb = usb ?? throw new ArgumentNullException(nameof(usb));
        _appInventory = appInventory ?? throw new ArgumentNullException(nameof(appInventory));
        _baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
        _privacy = privacy ?? throw new ArgumentNullException(nameof(privacy));
    }

    /// <summary>
    /// Returns one complete report for kind, stamped with nowUtc. Every awaited lookup sits inside
    /// a catch-all, so a cancelled token turns into fallback values for those lookups rather than
    /// an OperationCanceledException.
    /// </summary>
    public async Task<ReportDto> BuildAsync(ReportKind kind, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        // The five Safe* lookups are awaited one after another, not concurrently, and all five run
        // for every kind. The kind-specific builders below reuse only the edition; posture, health
        // and the counts feed the Executive, Security and Compliance builders.
        var edition = await SafeEditionAsync(cancellationToken).ConfigureAwait(false);
        var posture = await SafePostureAsync(cancellationToken).ConfigureAwait(false);
        var health = await SafeHealthAsync(cancellationToken).ConfigureAwait(false);
        var quarantineCount = await SafeQuarantineCountAsync(cancellationToken).ConfigureAwait(false);
        var usbEventCount = await SafeUsbEventCountAsync(cancellationToken).ConfigureAwait(false);

        // Kinds with their own data source are matched first and return early. Only Executive,
        // Security, Compliance and any unlisted value reach the switch below.
        if (kind == ReportKind.Inventory)
            return await BuildInventoryAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.Baseline)
            return await BuildBaselineAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.Privacy)
            return BuildPrivacy(nowUtc, edition);
        if (kind == ReportKind.ScanIntelligence)
            return await BuildScanIntelligenceAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.Timeline)
            return await BuildTimelineAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.Remediation)
            return await BuildRemediationAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.ExploitProtection)
            return await BuildExploitProtectionAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.BootTimeProtection)
            return await BuildBootTimeProtectionAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.KernelEvidence)
            return await BuildKernelEvidenceAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.Detection)
            return await BuildDetectionAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.NetworkEvidence)
            return await BuildNetworkEvidenceAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.NetworkIds)
            return await BuildNetworkIdsAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.NetworkPrevention)
            return await BuildNetworkPreventionAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.CloudReputation)
            return await BuildCloudReputationAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.DarkWeb)
            return await BuildDarkWebAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.Parental)
            return await BuildParentalAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);
        if (kind == ReportKind.Rootkit)
            return await BuildRootkitAsync(nowUtc, edition, cancellationToken).ConfigureAwait(false);

        // The discard arm maps any kind not named above to the Executive report instead of
        // throwing.
        return kind switch
        {
            ReportKind.Executive => BuildExecutive(nowUtc, edition, posture, health, quarantineCount),
            ReportKind.Security => BuildSecurity(nowUtc, edition, posture, health, quarantineCount, usbEventCount),
            ReportKind.Compliance => BuildCompliance(nowUtc, edition, posture, health),
            _ => BuildExecutive(nowUtc, edition, posture, health, quarantineCount)
        };
    }

    // Cap the row list so a multi-thousand-app machine can't OOM the export path (the full count is
    // still reported in the Overview).
    private const int InventoryReportCap = 200;

    /// <summary>
    /// Lists installed software sorted by name. The Overview and the headline number carry the full
    /// application count, not the number of rows listed. Example: 350 apps give 200 rows, a
    /// "Listed" value of "200 of 350 (capped)" and a headline of 350.
    /// </summary>
    private async Task<ReportDto> BuildInventoryAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        IReadOnlyList<LanteLin.Core.VulnAssessment.InstalledSoftware> apps;
        // Any failure of the inventory lookup becomes an empty list, which later yields the "(no
        // software enumerated)" row and a count of 0.
        try { apps = await _appInventory.GetAsync(ct).ConfigureAwait(false); }
        catch { apps = Array.Empty<LanteLin.Core.VulnAssessment.InstalledSoftware>(); }

        // Sorting happens before the cap, so the rows kept are the first 200 names in
        // case-insensitive ordinal order, not the first 200 the provider returned. ToList
        // materialises the list once so Count can be reused below.
        var sorted = apps.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var rows = new List<ReportRowDto>();
        foreach (var a in sorted.Take(InventoryReportCap))
        {
            // Annotate apps flagged by the risk evaluator.
            var risks = LanteLin.Core.AppInventory.SoftwareRiskEvaluator.Evaluate(a);
            // The row value joins version, publisher and risk notes. A null version shows as "—"
            // and a blank publisher is skipped. Example: version "2.1", publisher "P" and risks
            // "r1" and "r2" give "2.1 · P  [r1; r2]".
            var state = (a.Version ?? "—") +
                        (string.IsNullOrWhiteSpace(a.Publisher) ? "" : " · " + a.Publisher) +
                        (risks.Count > 0 ? "  [" + string.Join("; ", risks) + "]" : "");
            rows.Add(new ReportRowDto(a.Name, state));
        }
        // The placeholder keeps the Installed Software section non-empty when nothing was
        // enumerated.
        if (rows.Count == 0) rows.Add(new ReportRowDto("(no software enumerated)", "—"));

        // The "Listed" row switches to the "N of M (capped)" form only when the count exceeds the
        // cap, so exactly 200 apps show plain "200".
        var sections = new List<ReportSectionDto>
        {
            new("Overview", new List<ReportRowDto>
            {
                new("Edition", edition),
                new("Installed applications", sorted.Count.ToString()),
                new("Source", _appInventory.Source),
                new("Listed", sorted.Count > InventoryReportCap ? $"{InventoryReportCap} of {sorted.Count} (capped)" : sorted.Count.ToString())
            }),
            new("Installed Software", rows)
        };
        // The headline number and the rating text both carry the total application count.
        return new ReportDto(now, "Inventory", "LanteLin — Application Inventory", edition,
            sorted.Count, $"{sorted.Count} applications", sections);
    }

    /// <summary>
    /// The baseline DTO stays null on failure. Every row that reads it checks for null first, so
    /// the Summary and Controls sections still render.
    /// </summary>
    private async Task<ReportDto> BuildBaselineAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        SecurityBaselineDto? b = null;
        try
        {
            var resp = await _baseline.GetBaselineAsync(new GetSecurityBaselineRequest(), ct).ConfigureAwait(false);
            b = resp.Baseline;
        }
        catch { /* fail soft — still produce the section */ }

        // The score is formatted as "Rating (Score/100)" and the four result counts share one row.
        // With no baseline, both rows show placeholders while the fixed disclaimer row stays.
        var summary = new List<ReportRowDto>
        {
            new("Edition", edition),
            new("Baseline score", b == null ? "(unavailable)" : $"{b.Rating} ({b.Score}/100)"),
            new("Results", b == null ? "—" : $"Pass {b.PassCount} · Warning {b.WarnCount} · Fail {b.FailCount} · Unknown {b.UnknownCount}"),
            new("Note", "CIS-inspired audit — not an official CIS Benchmark and not a certified assessment."),
        };

        var controls = new List<ReportRowDto>();
        if (b != null)
        {
            foreach (var c in b.Checks)
            {
                // Each check becomes one row: the label puts the result in brackets before the
                // title, and " → recommendation" is appended to the detail only when a
                // recommendation is present. Example: result Fail, title T, detail D and
                // recommendation R give "[Fail] T" and "D  → R".
                var state = "[" + c.Result + "] " + c.Title;
                var detail = string.IsNullOrWhiteSpace(c.Recommendation) ? c.Detail : c.Detail + "  → " + c.Recommendation;
                controls.Add(new ReportRowDto(state, detail));
            }
        }
        // The placeholder covers both a missing baseline and a baseline with no checks.
        if (controls.Count == 0) controls.Add(new ReportRowDto("(no checks available)", "—"));

        var sections = new List<ReportSectionDto>
        {
            new("Summary", summary),
            new("Controls", controls)
        };
        // With no baseline, the headline falls back to 0 and "Unknown".
        return new ReportDto(now, "Baseline", "LanteLin — Security Baseline", edition,
            b?.Score ?? 0, b?.Rating ?? "Unknown", sections);
    }

    /// <summary>
    /// The privacy report is synchronous because the provider's Audit call takes no token and
    /// returns the list directly.
    /// </summary>
    private ReportDto BuildPrivacy(DateTimeOffset now, string edition)
    {
        IReadOnlyList<BrowserPrivacyDto> profiles;
        // A failed audit yields an empty profile list. PrivacyScore.Compute then runs on that
        // empty list, and no browser sections are added.
        try { profiles = _privacy.Audit(); }
        catch { profiles = Array.Empty<BrowserPrivacyDto>(); }

        var score = PrivacyScore.Compute(profiles);
        var sections = new List<ReportSectionDto>
        {
            new("Summary", new List<ReportRowDto>
            {
                new("Edition", edition),
                new("Privacy score", $"{score.Rating} ({score.Score}/100)"),
            })
        };
        // Adds one section per audited profile, titled "Browser: " plus the browser name. The
        // saved-passwords row reports only presence, as its value text states.
        foreach (var p in profiles)
        {
            sections.Add(new ReportSectionDto("Browser: " + p.Browser, new List<ReportRowDto>
            {
                new("Profile found", p.ProfileFound ? "Yes" : "No"),
                new("Safe Browsing", p.SafeBrowsing),
                new("Default search", p.DefaultSearch),
                new("Third-party cookies", p.ThirdPartyCookies),
                new("Autofill enabled", p.AutofillEnabled ? "Yes" : "No"),
                new("Extensions", p.ExtensionCount.ToString()),
                new("Saved passwords present", p.SavedPasswordsPresent ? "Yes (DB not opened)" : "No"),
            }));
        }
        // Notes from the score become bullet rows, and the Notes section is appended only when
        // there is at least one note.
        var notes = score.Notes.Select(n => new ReportRowDto("•", n)).ToList();
        if (notes.Count > 0) sections.Add(new ReportSectionDto("Notes", notes));

        return new ReportDto(now, "Privacy", "LanteLin — Browser Privacy", edition,
            score.Score, score.Rating, sections);
    }

    /// <summary>
    /// Detection records are summarised by ScanIntelligenceCalculator, which is given the same now
    /// value that is stamped on the report. Each of the three breakdown sections falls back to a
    /// "(none)" row when it is empty.
    /// </summary>
    private async Task<ReportDto> BuildScanIntelligenceAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        IReadOnlyList<DetectionRecord> records;
        // A failed lookup becomes an empty record list, so the summary reports 0 total detections.
        try { records = await _detections.GetDetectionsAsync(ct).ConfigureAwait(false); }
        catch { records = Array.Empty<DetectionRecord>(); }
        var sum = ScanIntelligenceCalculator.Compute(records, now);

        var sections = new List<ReportSectionDto>
        {
            new("Summary", new List<ReportRowDto> { new("Edition", edition), new("Total detections", sum.TotalDetections.ToString()) }),
            new("Top threats", sum.TopThreats.Count > 0 ? sum.TopThreats.Select(t => new ReportRowDto(t.Key, t.Count.ToString())).ToList() : NoneRows()),
            new("By category", sum.ByCategory.Count > 0 ? sum.ByCategory.Select(t => new ReportRowDto(t.Key, t.Count.ToString())).ToList() : NoneRows()),
            new("Engine contribution", sum.EngineContribution.Count > 0 ? sum.EngineContribution.Select(t => new ReportRowDto(t.Key, t.Count.ToString())).ToList() : NoneRows()),
        };
        return new ReportDto(now, "ScanIntelligence", "LanteLin — Scan Intelligence", edition,
            sum.TotalDetections, $"{sum.TotalDetections} detections", sections);
    }

    /// <summary>
    /// Returns a new list on every call, so no two sections share one placeholder list instance.
    /// </summary>
    private static List<ReportRowDto> NoneRows() => new() { new ReportRowDto("(none)", "0") };

    /// <summary>
    /// Asks the timeline for Max: 100 and renders each event as "yyyy-MM-dd HH:mm [Severity]
    /// Category" with "Title — Detail". The headline is a fixed 0 with the text "Snapshot" rather
    /// than an event count.
    /// </summary>
    private async Task<ReportDto> BuildTimelineAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var rows = new List<ReportRowDto>();
        try
        {
            // The factory is called inside the try, so a throwing factory and a null result both
            // end in the "(no timeline events)" placeholder.
            var tl = _timeline();
            if (tl != null)
            {
                var resp = await tl.GetTimelineAsync(new GetSecurityTimelineRequest(Max: 100), ct).ConfigureAwait(false);
                foreach (var e in resp.Events)
                    rows.Add(new ReportRowDto($"{e.TimestampUtc:yyyy-MM-dd HH:mm} [{e.Severity}] {e.Category}", e.Title + " — " + e.Detail));
            }
        }
        catch { /* fail soft */ }
        if (rows.Count == 0) rows.Add(new ReportRowDto("(no timeline events)", "—"));
        return new ReportDto(now, "Timeline", "LanteLin — Security Timeline (snapshot)", edition, 0, "Snapshot",
            new[] { new ReportSectionDto("Recent events", rows) });
    }

    /// <summary>
    /// Open items become "[P&lt;priority&gt;] Source: Title" rows carrying their recommendation.
    /// Completed items become "Source: Title" rows carrying their status.
    /// </summary>
    private async Task<ReportDto> BuildRemediationAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var open = new List<ReportRowDto>();
        var done = new List<ReportRowDto>();
        try
        {
            var rem = _remediation();
            if (rem != null)
            {
                var resp = await rem.GetAsync(new GetRemediationCenterRequest(), ct).ConfigureAwait(false);
                var c = resp.Remediation;
                foreach (var i in c.Open)
                    open.Add(new ReportRowDto($"[P{i.Priority}] {i.Source}: {i.Title}", i.Recommendation));
                foreach (var i in c.Completed)
                    done.Add(new ReportRowDto(i.Source + ": " + i.Title, i.Status));
            }
        }
        catch { /* fail soft */ }
        // The open count is captured before the placeholder is added, so an empty list reports "0
        // open" instead of counting the "(no open actions)" row.
        var openCount = open.Count;
        if (open.Count == 0) open.Add(new ReportRowDto("(no open actions)", "—"));
        return new ReportDto(now, "Remediation", "LanteLin — Remediation (snapshot)", edition, openCount, $"{openCount} open",
            new[] { new ReportSectionDto("Open actions", open), new ReportSectionDto("Completed", done.Count > 0 ? done : NoneRows()) });
    }

    /// <summary>
    /// Status and behavior alerts come from two calls on the same handler instance. If the alerts
    /// call fails after the status call succeeded, the mitigation and browser rows are kept and the
    /// alert count stays 0.
    /// </summary>
    private async Task<ReportDto> BuildExploitProtectionAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var mitigations = new List<ReportRowDto>();
        var browsers = new List<ReportRowDto>();
        var alerts = new List<ReportRowDto>();
        try
        {
            var hx = _exploit();
            if (hx != null)
            {
                var resp = await hx.GetStatusAsync(new GetExploitProtectionStatusRequest(), ct).ConfigureAwait(false);
                var s = resp.Status;
                // The mitigation value reads "Enabled — detail" or "Disabled — detail".
                foreach (var m in s.SystemMitigations)
                    mitigations.Add(new ReportRowDto(m.Name, (m.Enabled ? "Enabled" : "Disabled") + " — " + m.Detail));
                foreach (var b in s.Browsers)
                    browsers.Add(new ReportRowDto(b.Browser, b.Detail));
                var ar = await hx.GetBehaviorAlertsAsync(new GetBehaviorAlertsRequest(), ct).ConfigureAwait(false);
                foreach (var a in ar.Alerts)
                    alerts.Add(new ReportRowDto(a.ParentProcess + " → " + a.ChildProcess, a.Reason));
            }
        }
        catch { /* fail soft */ }
        if (mitigations.Count == 0) mitigations.Add(new ReportRowDto("(unavailable)", "—"));
        // The headline is the behavior-alert count. Only the mitigations list gets an
        // "(unavailable)" placeholder; the other two sections use NoneRows when empty.
        return new ReportDto(now, "ExploitProtection", "LanteLin — Browser & Exploit Protection", edition, alerts.Count, $"{alerts.Count} behavior alert(s)",
            new[] { new ReportSectionDto("System mitigations", mitigations), new ReportSectionDto("Browsers", browsers.Count > 0 ? browsers : NoneRows()), new ReportSectionDto("Behavior alerts", alerts.Count > 0 ? alerts : NoneRows()) });
    }

    /// <summary>
    /// One status call fills eight posture rows, then a separate history call fills the sessions
    /// section and the headline count.
    /// </summary>
    private async Task<ReportDto> BuildBootTimeProtectionAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var sessions = new List<ReportRowDto>();
        int sessionCount = 0;
        try
        {
            var bt = _bootTime();
            if (bt != null)
            {
                var resp = await bt.GetStatusAsync(new GetBootTimeStatusRequest(), ct).ConfigureAwait(false);
                var s = resp.Status;
                posture.Add(new ReportRowDto("Status", s.StatusText));
                posture.Add(new ReportRowDto("Start mode", s.StartMode.ToString()));
                posture.Add(new ReportRowDto("Configured", s.Configured ? "Yes" : "No"));
                posture.Add(new ReportRowDto("Early-start ready", s.EarlyStartReady ? "Yes" : "No"));
                posture.Add(new ReportRowDto("Continuity", s.Continuity.ToString()));
                posture.Add(new ReportRowDto("Driver available", s.DriverAvailable ? "Yes" : "No"));
                posture.Add(new ReportRowDto("Callback active", s.CallbackActive ? "Yes" : "No"));
                posture.Add(new ReportRowDto("Boot session", s.BootSessionId));

                var hist = await bt.GetHistoryAsync(new GetBootSessionHistoryRequest(), ct).ConfigureAwait(false);
                // sessionCount comes from the history response, so it stays 0 when the history
                // call fails, even if the posture rows were already written.
                sessionCount = hist.Sessions.Count;
                // Each session row reads "<StartMode>, driver available|unavailable, callback
                // active|inactive", based on the flags recorded at that session's first check.
                foreach (var e in hist.Sessions)
                    sessions.Add(new ReportRowDto(e.BootSessionId,
                        $"{e.StartMode}, driver {(e.DriverAvailableAtFirstCheck ? "available" : "unavailable")}, callback {(e.CallbackActiveAtFirstCheck ? "active" : "inactive")}"));
            }
        }
        catch { /* fail soft */ }
        // The placeholder check runs before the Scope row is appended. Reversing these two lines
        // would leave posture never empty and hide the "(unavailable)" marker.
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        posture.Add(new ReportRowDto("Scope", "Early-start posture, evidence and health only — not an ELAM/pre-Windows boot scanner."));
        return new ReportDto(now, "BootTimeProtection", "LanteLin — Boot-Time Protection", edition, sessionCount, $"{sessionCount} boot session(s) recorded",
            new[] { new ReportSectionDto("Posture", posture), new ReportSectionDto("Boot sessions", sessions.Count > 0 ? sessions : NoneRows()) });
    }

    /// <summary>
    /// Posture rows summarise coverage flags, event counters and confidence. Correlations become
    /// one row per PID with reason and recommendation, and the headline counts correlations.
    /// </summary>
    private async Task<ReportDto> BuildKernelEvidenceAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var correlations = new List<ReportRowDto>();
        int corrCount = 0;
        try
        {
            var kh = _kernelEvidence();
            if (kh != null)
            {
                var resp = await kh.GetEvidenceAsync(new GetKernelEvidenceRequest(), ct).ConfigureAwait(false);
                var e = resp.Evidence;
                posture.Add(new ReportRowDto("Status", e.Summary));
                posture.Add(new ReportRowDto("Pipeline active", e.KernelComponentActive ? "Yes" : "No"));
                // Coverage flags render as on/off, for example "Process on, Image off, Registry
                // on".
                posture.Add(new ReportRowDto("Callbacks", $"Process {(e.Coverage.Process ? "on" : "off")}, Image {(e.Coverage.Image ? "on" : "off")}, Registry {(e.Coverage.Registry ? "on" : "off")}"));
                posture.Add(new ReportRowDto("Events", $"{e.TotalEvents} ({e.UnsignedImageLoads} unsigned image, {e.KernelModeImageLoads} kernel-mode, {e.RegistryWrites} registry writes; {e.Dropped} dropped)"));
                posture.Add(new ReportRowDto("Overall confidence", e.OverallConfidence.ToString()));
                corrCount = e.Correlations.Count;
                foreach (var c in e.Correlations)
                    correlations.Add(new ReportRowDto($"PID {c.ProcessId} ({c.Confidence})", c.Reason + " → " + c.Recommendation));
                // The disclaimer row is added after the correlation loop, so it appears only once
                // the whole evidence response has been read.
                posture.Add(new ReportRowDto("Note", e.Disclaimer));
            }
        }
        catch { /* fail soft */ }
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        return new ReportDto(now, "KernelEvidence", "LanteLin — Kernel Evidence (cross-view, advisory)", edition, corrCount, $"{corrCount} correlation(s) — advisory, no verdict",
            new[] { new ReportSectionDto("Posture", posture), new ReportSectionDto("Correlations", correlations.Count > 0 ? correlations : NoneRows()) });
    }

    /// <summary>
    /// The headline count is Summary.FindingCount from the response, not the number of finding rows
    /// built below.
    /// </summary>
    private async Task<ReportDto> BuildNetworkIdsAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var findings = new List<ReportRowDto>();
        int count = 0;
        try
        {
            var hx = _networkIds();
            if (hx != null)
            {
                var resp = await hx.GetFindingsAsync(new GetFindingsRequest(), ct).ConfigureAwait(false);
                // The Status sentence depends only on Summary.Active. Each finding row is labelled
                // "Category (Severity/Confidence)" and carries its explanation.
                posture.Add(new ReportRowDto("Status", resp.Summary.Active ? "Observing network evidence" : "No network evidence active"));
                posture.Add(new ReportRowDto("Evidence / Rules", $"{resp.Summary.EvidenceCount} connection-evidence item(s) · {resp.Summary.RuleCount} behavioral rule(s)"));
                count = resp.Summary.FindingCount;
                foreach (var f in resp.Findings)
                    findings.Add(new ReportRowDto($"{f.Category} ({f.Severity}/{f.Confidence})", f.Explanation));
                posture.Add(new ReportRowDto("Note", "IDS-lite: advisory network intrusion-detection findings only (behavioral, explainable). No blocking, no IPS, no prevention, no external threat feeds. Ship gated on privacy/legal review."));
            }
        }
        catch { /* fail soft */ }
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        return new ReportDto(now, "NetworkIds", "LanteLin — Network IDS (advisory, IDS-lite)", edition, count,
            $"{count} advisory IDS finding(s) — behavioral, explainable, no blocking",
            new[] { new ReportSectionDto("Platform", posture), new ReportSectionDto("IDS findings", findings.Count > 0 ? findings : NoneRows()) });
    }

    /// <summary>
    /// Same shape as the IDS builder, with its own factory and wording: a Status row from
    /// Summary.Active, an evidence/rules row, one row per finding and a fixed note appended last.
    /// The headline count comes from Summary.FindingCount.
    /// </summary>
    private async Task<ReportDto> BuildCloudReputationAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var findings = new List<ReportRowDto>();
        int count = 0;
        try
        {
            var hx = _cloudReputation();
            if (hx != null)
            {
                var resp = await hx.GetFindingsAsync(new GetFindingsRequest(), ct).ConfigureAwait(false);
                posture.Add(new ReportRowDto("Status", resp.Summary.Active ? "Cloud reputation evidence present" : "No cloud evidence (offline / default OFF)"));
                posture.Add(new ReportRowDto("Evidence / Rules", $"{resp.Summary.EvidenceCount} reputation evidence item(s) · {resp.Summary.RuleCount} advisory rule(s)"));
                count = resp.Summary.FindingCount;
                foreach (var f in resp.Findings)
                    findings.Add(new ReportRowDto($"{f.Category} ({f.Severity}/{f.Confidence})", f.Explanation));
                posture.Add(new ReportRowDto("Note", "Cloud Protection: advisory hash-reputation enrichment only — hash-only egress (SHA-256), no file content/PII, offline-first, default OFF. Enriches local detection; never blocks/quarantines. Unknown ≠ Clean. Ship gated on commercial-license + privacy/legal review."));
            }
        }
        catch { /* fail soft */ }
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        return new ReportDto(now, "CloudReputation", "LanteLin — Cloud Protection (advisory hash reputation)", edition, count,
            $"{count} advisory cloud-reputation finding(s) — hash-only, offline-capable, no blocking",
            new[] { new ReportSectionDto("Platform", posture), new ReportSectionDto("Cloud reputation findings", findings.Count > 0 ? findings : NoneRows()) });
    }

    /// <summary>
    /// Follows the same findings pattern as the IDS and cloud builders, with breach-exposure
    /// wording and its own factory. The Status text falls back to the "No breach evidence" sentence
    /// whenever Summary.Active is false.
    /// </summary>
    private async Task<ReportDto> BuildDarkWebAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var findings = new List<ReportRowDto>();
        int count = 0;
        try
        {
            var hx = _darkWeb();
            if (hx != null)
            {
                var resp = await hx.GetFindingsAsync(new GetFindingsRequest(), ct).ConfigureAwait(false);
                posture.Add(new ReportRowDto("Status", resp.Summary.Active ? "Breach evidence present" : "No breach evidence (offline / default OFF / not checked)"));
                posture.Add(new ReportRowDto("Evidence / Rules", $"{resp.Summary.EvidenceCount} breach evidence item(s) · {resp.Summary.RuleCount} advisory rule(s)"));
                count = resp.Summary.FindingCount;
                foreach (var f in resp.Findings)
                    findings.Add(new ReportRowDto($"{f.Category} ({f.Severity}/{f.Confidence})", f.Explanation));
                posture.Add(new ReportRowDto("Note", "Dark Web Monitoring: advisory, user-initiated, k-anonymized breach lookup of the user's own email (only a hash prefix egresses; never the email). Consent-gated, offline-first, default OFF. Severity assessed by LanteLin. Context only — never implies malware/compromise. 'No matches' is not 'safe'. Ship gated on commercial-license + privacy/legal review."));
            }
        }
        catch { /* fail soft */ }
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        return new ReportDto(now, "DarkWeb", "LanteLin — Dark Web Monitoring (advisory breach exposure)", edition, count,
            $"{count} advisory breach-exposure finding(s) — user-initiated, k-anonymized, no blocking",
            new[] { new ReportSectionDto("Platform", posture), new ReportSectionDto("Breach exposure findings", findings.Count > 0 ? findings : NoneRows()) });
    }

    /// <summary>
    /// Follows the same findings pattern with classification wording and its own factory. The fixed
    /// note is appended after the finding rows, so it is present only when the findings call
    /// succeeded.
    /// </summary>
    private async Task<ReportDto> BuildParentalAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var findings = new List<ReportRowDto>();
        int count = 0;
        try
        {
            var hx = _parental();
            if (hx != null)
            {
                var resp = await hx.GetFindingsAsync(new GetFindingsRequest(), ct).ConfigureAwait(false);
                posture.Add(new ReportRowDto("Status", resp.Summary.Active ? "Web-category classifications present" : "No classifications (offline / default OFF / not checked)"));
                posture.Add(new ReportRowDto("Evidence / Rules", $"{resp.Summary.EvidenceCount} classification(s) · {resp.Summary.RuleCount} rule(s)"));
                count = resp.Summary.FindingCount;
                foreach (var f in resp.Findings)
                    findings.Add(new ReportRowDto($"{f.Category} ({f.Severity}/{f.Confidence})", f.Explanation));
                posture.Add(new ReportRowDto("Note", "Parental Control: category-based, operator-configurable access control using licensed categorization data + the existing Network Prevention platform. Policy-driven, explainable, auditable. Classification only here — the parental POLICY (per-profile blocking) is applied separately by the Service; enforcement is operator-approved via TCP-4C. No content inspection or surveillance. Default OFF; fail-open. Ship gated on child-privacy/legal + license."));
            }
        }
        catch { /* fail soft */ }
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        return new ReportDto(now, "Parental", "LanteLin — Parental Control (category classification + policy)", edition, count,
            $"{count} web-category classification(s) — policy-driven, operator-approved enforcement",
            new[] { new ReportSectionDto("Platform", posture), new ReportSectionDto("Web-category classifications", findings.Count > 0 ? findings : NoneRows()) });
    }

    /// <summary>
    /// The headline count is the length of s.Rules, not the RuleCount field shown in the "Rules /
    /// active filters" row. The two come from separate fields of the status.
    /// </summary>
    private async Task<ReportDto> BuildNetworkPreventionAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var rules = new List<ReportRowDto>();
        int count = 0;
        try
        {
            var hx = _networkPrevention();
            if (hx != null)
            {
                var resp = await hx.GetStatusAsync(new GetPreventionStatusRequest(), ct).ConfigureAwait(false);
                var s = resp.Status;
                posture.Add(new ReportRowDto("Driver", s.DriverAvailable ? "Loaded (enforcement-only)" : "Not loaded"));
                posture.Add(new ReportRowDto("Enforcement", s.Enabled ? "ENABLED" : "Disabled (default)"));
                // Registered layers are joined with ", ", and an empty list shows "—".
                posture.Add(new ReportRowDto("Registered layers", s.RegisteredLayers.Count > 0 ? string.Join(", ", s.RegisteredLayers) : "—"));
                posture.Add(new ReportRowDto("Rules / active filters", $"{s.RuleCount} rule(s) · {s.ActiveFilters} active filter(s)"));
                posture.Add(new ReportRowDto("Driver counters", $"committed {s.Committed}, flushes {s.Flushes}, rejected {s.Rejected}"));
                count = s.Rules.Count;
                foreach (var r in s.Rules)
                    rules.Add(new ReportRowDto($"{r.Direction} {r.Protocol} {r.RemoteAddress}:{r.RemotePort}",
                        $"src={r.Source}; expires={r.ExpiresUtc?.ToString("u") ?? "never"}; {r.Note}"));
                posture.Add(new ReportRowDto("Note", "Operator-approved targeted blocking only — no automatic blocking, no IDS auto-block. Safety allowlist forbids DNS/gateway/loopback. Reversible; default OFF. Ship gated on privacy/legal review."));
            }
        }
        catch { /* fail soft */ }
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        return new ReportDto(now, "NetworkPrevention", "LanteLin — Network Prevention (operator-approved blocking)", edition, count,
            $"{count} active block rule(s) — operator-approved, reversible",
            new[] { new ReportSectionDto("Platform", posture), new ReportSectionDto("Block rules", rules.Count > 0 ? rules : NoneRows()) });
    }

    /// <summary>
    /// Passes RecentLimit: 50. The headline counts the recent connection entries returned, not
    /// TotalSeen.
    /// </summary>
    private async Task<ReportDto> BuildNetworkEvidenceAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var recent = new List<ReportRowDto>();
        int recentCount = 0;
        try
        {
            var hx = _networkEvidence();
            if (hx != null)
            {
                var resp = await hx.GetNetworkEvidenceAsync(new GetNetworkEvidenceRequest(RecentLimit: 50), ct).ConfigureAwait(false);
                var s = resp.Snapshot;
                posture.Add(new ReportRowDto("Status", s.Available ? "Observing (WFP, observe-only)" : "Not running"));
                posture.Add(new ReportRowDto("Registered layers", s.RegisteredLayers.Count > 0 ? string.Join(", ", s.RegisteredLayers) : "—"));
                // Example: TotalSeen 500, 30 outbound, 5 inbound and 2 dropped give "500 total (30
                // outbound, 5 inbound in window; 2 dropped)".
                posture.Add(new ReportRowDto("Connections observed", $"{s.TotalSeen} total ({s.OutboundCount} outbound, {s.InboundCount} inbound in window; {s.Dropped} dropped)"));
                posture.Add(new ReportRowDto("Distinct remote endpoints", s.DistinctRemoteEndpoints.ToString()));
                // The queue row reads "queued/capacity".
                posture.Add(new ReportRowDto("Queue", $"{s.Queued}/{s.Capacity}"));
                recentCount = s.Recent.Count;
                foreach (var c in s.Recent)
                    recent.Add(new ReportRowDto($"{c.Direction} {c.Protocol} (pid {c.ProcessId})",
                        $"{c.LocalAddress}:{c.LocalPort} → {c.RemoteAddress}:{c.RemotePort}"));
                posture.Add(new ReportRowDto("Note", "Metadata only (5-tuple + PID) — no payload/content. Observe-only; no blocking, no reputation/IDS. Shipping gated on privacy/legal review."));
            }
        }
        catch { /* fail soft */ }
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        return new ReportDto(now, "NetworkEvidence", "LanteLin — Network Evidence (observe-only, advisory)", edition, recentCount,
            $"{recentCount} recent connection(s) — metadata only, advisory",
            new[] { new ReportSectionDto("Platform", posture), new ReportSectionDto("Recent connections", recent.Count > 0 ? recent : NoneRows()) });
    }

    /// <summary>
    /// Status, the active flag, the evidence, suppressed and rule counts, and the disclaimer all
    /// come from the findings summary. A null explanation is written as an empty string.
    /// </summary>
    private async Task<ReportDto> BuildDetectionAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var findings = new List<ReportRowDto>();
        int count = 0;
        try
        {
            var hx = _detection();
            if (hx != null)
            {
                var resp = await hx.GetFindingsAsync(new GetFindingsRequest(), ct).ConfigureAwait(false);
                posture.Add(new ReportRowDto("Status", resp.Summary.Summary));
                posture.Add(new ReportRowDto("Active", resp.Summary.Active ? "Yes" : "No"));
                // Example: 40 evidence, 3 suppressed and 12 rules give "40 evidence (suppressed 3)
                // · 12 rule(s)".
                posture.Add(new ReportRowDto("Evidence / Rules", $"{resp.Summary.EvidenceCount} evidence (suppressed {resp.Summary.SuppressedCount}) · {resp.Summary.RuleCount} rule(s)"));
                count = resp.Summary.FindingCount;
                foreach (var f in resp.Findings)
                    findings.Add(new ReportRowDto($"{f.Category} ({f.Severity}/{f.Confidence})", f.Explanation ?? ""));
                posture.Add(new ReportRowDto("Note", resp.Summary.Disclaimer));
            }
        }
        catch { /* fail soft */ }
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        return new ReportDto(now, "Detection", "LanteLin — Detection Findings (advisory)", edition, count,
            $"{count} advisory finding(s) — no verdict",
            new[] { new ReportSectionDto("Framework", posture), new ReportSectionDto("Findings", findings.Count > 0 ? findings : NoneRows()) });
    }

    /// <summary>
    /// Reuses the general detection handler and keeps only the rootkit findings. The headline
    /// counts that filtered list, not Summary.FindingCount.
    /// </summary>
    private async Task<ReportDto> BuildRootkitAsync(DateTimeOffset now, string edition, CancellationToken ct)
    {
        var posture = new List<ReportRowDto>();
        var indicators = new List<ReportRowDto>();
        int count = 0;
        try
        {
            var hx = _detection();
            if (hx != null)
            {
                var resp = await hx.GetFindingsAsync(new GetFindingsRequest(), ct).ConfigureAwait(false);
                var all = resp.Findings;
                // The match is ordinal and case-sensitive, so only categories starting exactly
                // with "Rootkit." are kept. For example, "rootkit.X" and a bare "Rootkit" are
                // excluded.
                var rootkit = all.Where(f => f.Category.StartsWith("Rootkit.", StringComparison.Ordinal)).ToList();
                count = rootkit.Count;
                // The Status text depends on the filtered count: 0 gives the "No rootkit
                // indicators" sentence, and any other value gives the "N advisory rootkit
                // indicator(s)" sentence.
                posture.Add(new ReportRowDto("Status", count == 0
                    ? "No rootkit indicators observed (advisory cross-view; absence is not proof of a clean system)."
                    : $"{count} advisory rootkit indicator(s) — evidence-based cross-view, no automatic removal."));
                posture.Add(new ReportRowDto("Detection active", resp.Summary.Active ? "Yes" : "No"));
                foreach (var f in rootkit)
                    indicators.Add(new ReportRowDto($"{f.Category} ({f.Severity}/{f.Confidence})", f.Explanation));
                posture.Add(new ReportRowDto("Scope", "Indicators only — advisory/report-first; no automatic removal in V1. Documented-API cross-view; deep kernel rootkits can evade."));
            }
        }
        catch { /* fail soft */ }
        if (posture.Count == 0) posture.Add(new ReportRowDto("(unavailable)", "—"));
        return new ReportDto(now, "Rootkit", "LanteLin — Anti-Rootkit (advisory indicators)", edition, count,
            $"{count} rootkit indicator(s) — advisory",
            new[] { new ReportSectionDto("Posture", posture), new ReportSectionDto("Indicators", indicators.Count > 0 ? indicators : NoneRows()) });
    }

    /// <summary>
    /// Uses only the values fetched earlier in BuildAsync. The Security Posture section is added
    /// only when posture was read, and without it the headline falls back to 0 and "Unknown".
    /// </summary>
    private static ReportDto BuildExecutive(DateTimeOffset now, string edition, SecurityPostureDto? posture, DeviceHealthDto? health, int quarantineCount)
    {
        var summary = new List<ReportRowDto>
        {
            new("Edition", edition),
            new("Security posture", posture == null ? "(unavailable)" : $"{posture.Rating} ({posture.Score}/100)"),
            new("Device health", health == null ? "(unavailable)" : $"{health.Rating} ({health.Score}/100)"),
            new("Items in quarantine", quarantineCount.ToString()),
        };
        var sections = new List<ReportSectionDto> { new("Overview", summary) };
        if (posture != null) sections.Add(PostureSection(posture));
        return new ReportDto(now, "Executive", "LanteLin — Executive Summary", edition,
            posture?.Score ?? 0, posture?.Rating ?? "Unknown", sections);
    }

    /// <summary>
    /// Extends the Executive overview with the USB event count. When health was read, it adds a
    /// Device Health section with score, battery, performance and one row per disk.
    /// </summary>
    private static ReportDto BuildSecurity(DateTimeOffset now, string edition, SecurityPostureDto? posture, DeviceHealthDto? health, int quarantineCount, int usbEvents)
    {
        var sections = new List<ReportSectionDto>
        {
            new("Overview", new List<ReportRowDto>
            {
                new("Edition", edition),
                new("Security posture", posture == null ? "(unavailable)" : $"{posture.Rating} ({posture.Score}/100)"),
                new("Device health", health == null ? "(unavailable)" : $"{health.Rating} ({health.Score}/100)"),
                new("Items in quarantine", quarantineCount.ToString()),
                new("Recent USB events", usbEvents.ToString()),
            })
        };
        if (posture != null) sections.Add(PostureSection(posture));
        if (health != null)
        {
            // With a battery, the text gives charge then wear, and a negative WearPercent shows as
            // "wear unknown". For example, 80 and 12 give "80% charge, 12% wear", and 80 and -1
            // give "80% charge, wear unknown". With no battery the row reads "none (desktop)".
            var hs = new List<ReportRowDto>
            {
                new("Score", $"{health.Rating} ({health.Score}/100)"),
                new("Battery", health.Battery.Present
                    ? $"{health.Battery.ChargePercent}% charge" + (health.Battery.WearPercent >= 0 ? $", {health.Battery.WearPercent}% wear" : ", wear unknown")
                    : "none (desktop)"),
                new("Performance", $"CPU {health.Performance.CpuLoadPercent}% · RAM {health.Performance.RamUsedPercent}% · System drive {health.Performance.SystemDriveFreePercent}% free"),
            };
            // Each disk row reports status, "predicted failure" or "OK" from PredictiveFailure,
            // and size in GB.
            foreach (var d in health.Disks)
                hs.Add(new ReportRowDto("Disk: " + d.Model, $"{d.Status}, {(d.PredictiveFailure ? "predicted failure" : "OK")}, {d.SizeGb} GB"));
            sections.Add(new ReportSectionDto("Device Health", hs));
        }
        return new ReportDto(now, "Security", "LanteLin — Security Report", edition,
            posture?.Score ?? 0, posture?.Rating ?? "Unknown", sections);
    }

    /// <summary>PASS/FAIL compliance checklist derived from the SAME security posture the product already computed — no new
    /// security assessment, no invented score. The overall percentage is simply the share of checks that pass.</summary>
    private static ReportDto BuildCompliance(DateTimeOffset now, string edition, SecurityPostureDto? posture, DeviceHealthDto? health)
    {
        var checklist = new List<ReportRowDto>();
        // pass and total count posture items, so with no posture both stay 0.
        int pass = 0, total = 0;
        if (posture != null)
        {
            foreach (var item in posture.Items)
            {
                total++;
                if (item.Ok) pass++;
                // Passing rows read "PASS — state"; failing rows also add the detail, as "FAIL —
                // state: detail".
                checklist.Add(new ReportRowDto(item.Area, item.Ok ? "PASS — " + item.State : "FAIL — " + item.State + ": " + item.Detail));
            }
        }
        // Math.Round uses its default to-even rule at midpoints, so 1 of 8 (12.5) gives 12 and 3
        // of 8 (37.5) gives 38, while 7 of 9 (77.8) gives 78. A total of 0 gives 0 instead of
        // dividing by zero.
        int pct = total == 0 ? 0 : (int)Math.Round(pass * 100.0 / total);
        // The grade bands are 90 and above Compliant, 60 to 89 Partially Compliant and below 60
        // Non-Compliant. So 78 is Partially Compliant, and an empty checklist at 0% is
        // Non-Compliant.
        string grade = pct >= 90 ? "Compliant" : pct >= 60 ? "Partially Compliant" : "Non-Compliant";

        var sections = new List<ReportSectionDto>
        {
            new("Summary", new List<ReportRowDto>
            {
                new("Edition", edition),
                new("Compliance", $"{grade} ({pct}% — {pass}/{total} checks passed)"),
                new("Device health", health == null ? "(unavailable)" : $"{health.Rating} ({health.Score}/100)"),
            }),
            new("Checklist", checklist.Count > 0 ? checklist : new List<ReportRowDto> { new("(no checks available)", "—") }),
        };
        // The headline number is the percentage and the rating is the grade text.
        return new ReportDto(now, "Compliance", "LanteLin — Compliance Report", edition, pct, grade, sections);
    }

    /// <summary>
    /// Shared by the Executive and Security reports: one row per posture item, with " — detail"
    /// appended only when the detail is non-blank.
    /// </summary>
    private static ReportSectionDto PostureSection(SecurityPostureDto posture)
    {
        var rows = new List<ReportRowDto>();
        foreach (var item in posture.Items)
            rows.Add(new ReportRowDto(item.Area, item.State + (string.IsNullOrWhiteSpace(item.Detail) ? "" : " — " + item.Detail)));
        return new ReportSectionDto("Security Posture", rows);
    }

    /// <summary>
    /// The edition is looked up for every report. Any failure, including cancellation, falls back
    /// to "Unknown", which then appears in each report's Edition row.
    /// </summary>
    private async Task<string> SafeEditionAsync(CancellationToken ct)
    {
        try { return EditionName.Of((await _license.GetAsync(new GetLicenseInfoRequest(), ct).ConfigureAwait(false)).Info.Edition); }
        catch { return "Unknown"; }
    }

    /// <summary>
    /// Returns null on failure. Builders show null as "(unavailable)" and skip the Security Posture
    /// section.
    /// </summary>
    private async Task<SecurityPostureDto?> SafePostureAsync(CancellationToken ct)
    {
        try { return (await _systemSecurity.GetSecurityPostureAsync(new GetSecurityPostureRequest(), ct).ConfigureAwait(false)).Posture; }
        catch { return null; }
    }

    /// <summary>
    /// Returns null on failure. The health rows then show "(unavailable)" and the Security report
    /// omits its Device Health section.
    /// </summary>
    private async Task<DeviceHealthDto?> SafeHealthAsync(CancellationToken ct)
    {
        try { return (await _deviceHealth.GetAsync(new GetDeviceHealthRequest(), ct).ConfigureAwait(false)).Health; }
        catch { return null; }
    }

    /// <summary>
    /// Counts the items in a full quarantine listing. Failure returns 0, so the report cannot tell
    /// a failed lookup from an empty quarantine.
    /// </summary>
    private async Task<int> SafeQuarantineCountAsync(CancellationToken ct)
    {
        try { return (await _quarantine.ListAsync(new ListQuarantineRequest(), ct).ConfigureAwait(false)).Items.Count; }
        catch { return 0; }
    }

    /// <summary>
    /// Counts the audit items returned for a request built with 100. Failure returns 0, and the
    /// count appears as "Recent USB events" in the Security report.
    /// </summary>
    private async Task<int> SafeUsbEventCountAsync(CancellationToken ct)
    {
        try { return (await _usb.GetAuditAsync(new GetUsbAuditRequest(100), ct).ConfigureAwait(false)).Items.Count; }
        catch { return 0; }
    }
}
