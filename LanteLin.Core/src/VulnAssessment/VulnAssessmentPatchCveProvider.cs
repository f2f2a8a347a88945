using LanteLin.Core.PatchMonitoring;
using LanteLin.Core.VulnAssessment.Intelligence;

namespace LanteLin.Core.VulnAssessment;

/// <summary>
/// Feeds patch monitoring with per-app CVE and known-exploited counts from the last vulnerability
/// assessment (it does not start one). Apps the assessment did not cover are not assessed.
/// </summary>
public sealed class VulnAssessmentPatchCveProvider : IPatchCveProvider
{
    private readonly VulnerabilityAssessmentService _service;

    public VulnAssessmentPatchCveProvider(VulnerabilityAssessmentService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public Task<PatchCveResult> GetAsync(IReadOnlyList<InstalledApp> apps, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(apps);
        var report = _service.LastReport;
        if (report is null) return Task.FromResult(PatchCveResult.Unavailable);

        var summaries = new Dictionary<string, PatchCveSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in apps)
        {
            var assessed = report.Inventory.Software.Any(s =>
                string.Equals(s.Name, app.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.Version, app.Version, StringComparison.OrdinalIgnoreCase));
            if (!assessed) continue;
            var evidence = NvdVulnerabilityProvider.EvidenceFor(new InstalledSoftware(app.Name, app.Version));
            var cves = report.Findings
                .Where(f => f.CveId is not null && string.Equals(f.Evidence, evidence, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            summaries[app.Name] = new PatchCveSummary(true, cves.Length, cves.Count(f => f.KnownExploited));
        }

        return Task.FromResult(new PatchCveResult(PatchProviderStatus.Available, summaries));
    }
}
