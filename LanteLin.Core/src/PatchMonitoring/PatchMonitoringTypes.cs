using LanteLin.Contracts;

namespace LanteLin.Core.PatchMonitoring;

/// <summary>Whether a version or CVE provider could be consulted.</summary>
public enum PatchProviderStatus
{
    Available,
    Degraded,
    Unavailable,
}

/// <summary>Patch posture of one component.</summary>
public enum PatchStatus
{
    Unknown,
    UpToDate,
    Outdated,
    BaselineStale,
    NotTracked,
}

/// <summary>Recommended versions by installed-app name.</summary>
public sealed record RecommendedVersionResult(
    PatchProviderStatus Status,
    IReadOnlyDictionary<string, RecommendedVersion> Versions);

/// <summary>One patch scan.</summary>
public sealed record PatchReport(
    IReadOnlyList<PatchFinding> Findings,
    PatchCoverage Coverage,
    IReadOnlyList<PatchProviderStatusInfo> Providers,
    DateTimeOffset ScannedAtUtc,
    string? Message);

/// <summary>Supplies the installed applications and their versions.</summary>
public interface IInstalledSoftwareProvider
{
    Task<IReadOnlyList<InstalledApp>> GetAsync(CancellationToken cancellationToken);
}

/// <summary>Supplies recommended (latest known) versions for installed apps.</summary>
public interface IRecommendedVersionProvider
{
    string Name { get; }
    Task<RecommendedVersionResult> GetRecommendedAsync(IReadOnlyList<InstalledApp> apps, CancellationToken cancellationToken);
}

/// <summary>Supplies per-app CVE and known-exploited counts.</summary>
public interface IPatchCveProvider
{
    Task<PatchCveResult> GetAsync(IReadOnlyList<InstalledApp> apps, CancellationToken cancellationToken);
}

/// <summary>Patch scanning with the last result kept.</summary>
public interface IPatchMonitoringService
{
    PatchReport? LastResult { get; }
    Task<PatchReport> ScanAsync(CancellationToken cancellationToken);
}

/// <summary>The patch status commands.</summary>
public interface IPatchCommandHandler
{
    Task<GetPatchStatusResponse> GetStatusAsync(GetPatchStatusRequest request, CancellationToken cancellationToken);
    Task<RescanPatchesResponse> RescanAsync(RescanPatchesRequest request, CancellationToken cancellationToken);
}
