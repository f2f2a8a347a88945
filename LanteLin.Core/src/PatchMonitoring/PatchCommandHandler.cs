/*
 * Serves patch status requests by turning a scan report from the monitoring service into transport
 * DTOs. A status request reuses the service's last report and scans only when there is none yet. A
 * rescan request always runs a fresh scan. Both pass the report through the same mapping.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.PatchMonitoring;

public sealed class PatchCommandHandler(IPatchMonitoringService service) : IPatchCommandHandler
{
    private readonly IPatchMonitoringService _service = service ?? throw new ArgumentNullException(nameof(service));

    public async Task<GetPatchStatusResponse> GetStatusAsync(GetPatchStatusRequest request, CancellationToken cancellationToken)
    {
        // The first status call on a fresh service pays for a full scan; later calls return the
        // stored report without scanning.
        var report = _service.LastResult ?? await _service.ScanAsync(cancellationToken).ConfigureAwait(false);
        return new GetPatchStatusResponse(ToDto(report));
    }

    public async Task<RescanPatchesResponse> RescanAsync(RescanPatchesRequest request, CancellationToken cancellationToken)
    {
        var report = await _service.ScanAsync(cancellationToken).ConfigureAwait(false);
        return new RescanPatchesResponse(ToDto(report));
    }

    /// <summary>
    /// Copies each field one to one, turns finding and provider status enums into their names, and
    /// materializes both sequences into arrays.
    /// </summary>
    private static PatchStatusDto ToDto(PatchReport r)
    {
        return new PatchStatusDto(
            Findings: r.Findings.Select(f => new PatchFindingDto(
                f.Name,
                f.InstalledVersion,
                f.RecommendedVersion,
                f.Status.ToString(),
                f.Source,
                f.BaselineAsOf,
                f.CveAssessed,
                f.CveCount,
                f.KnownExploitedCount)).ToArray(),
            Coverage: new PatchCoverageDto(
                r.Coverage.Total,
                r.Coverage.Tracked,
                r.Coverage.UpToDate,
                r.Coverage.Outdated,
                r.Coverage.BaselineStale,
                r.Coverage.NotTracked,
                r.Coverage.Unknown),
            Providers: r.Providers.Select(p => new PatchProviderStatusDto(p.Provider, p.Status.ToString())).ToArray(),
            LastScanUtc: r.ScannedAtUtc,
            Message: r.Message);
    }
}
