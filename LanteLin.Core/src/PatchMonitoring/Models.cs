using System;
using System.Collections.Generic;

namespace LanteLin.Core.PatchMonitoring;

// ---------------------------------------------------------------------------
// INPUTS
// ---------------------------------------------------------------------------

/// <summary>Result of a CVE lookup against one vendor feed.</summary>
public sealed record PatchCveResult(
    PatchProviderStatus Status,
    IReadOnlyDictionary<string, PatchCveSummary> Summaries)
{
    /// <summary>Feed that produced no answer at all.</summary>
    public static PatchCveResult Unavailable { get; } =
        new(PatchProviderStatus.Unavailable,
            new Dictionary<string, PatchCveSummary>(StringComparer.OrdinalIgnoreCase));
}

/// <summary>Installed component and its version.</summary>
public sealed record InstalledApp(string Name, string Version);

// ---------------------------------------------------------------------------
// OUTPUTS
// ---------------------------------------------------------------------------

/// <summary>A recommended version plus provenance.</summary>
/// <param name="Source">Which provider or baseline supplied this.</param>
public sealed record RecommendedVersion(string Version, DateTimeOffset AsOf, string Source);

/// <summary>
/// One component's patch posture.
/// </summary>
/// <param name="Source">Which provider or baseline supplied the recommendation.</param>
public sealed record PatchFinding(
    string Name,
    string InstalledVersion,
    string? RecommendedVersion,
    PatchStatus Status,
    string Source,
    DateTimeOffset? BaselineAsOf,
    bool CveAssessed = false,
    int CveCount = 0,
    int KnownExploitedCount = 0);

/// <summary>Counts of components by patch status.</summary>
public sealed record PatchCoverage(
    int Total,
    int Tracked,
    int UpToDate,
    int Outdated,
    int BaselineStale,
    int NotTracked,
    int Unknown);

/// <summary>
/// Whether a provider could be consulted at all.
/// </summary>
public sealed record PatchProviderStatusInfo(string Provider, PatchProviderStatus Status);
