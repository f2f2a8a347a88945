/*
 * Immutable records carry patch scan results, coverage counts, provider states and per-browser
 * privacy settings, with empty request records and response records that each wrap one patch
 * status.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

public sealed record PatchCoverageDto(
    int Total,
    int Tracked,
    int UpToDate,
    int Outdated,
    int BaselineStale,
    int NotTracked,
    int Unknown);

public sealed record PatchProviderStatusDto(string Provider, string Status);

/// <summary>
/// LastScanUtc and Message are nullable, so a status can be built without a scan time or text.
/// </summary>
public sealed record PatchStatusDto(
    IReadOnlyList<PatchFindingDto> Findings,
    PatchCoverageDto Coverage,
    IReadOnlyList<PatchProviderStatusDto> Providers,
    DateTimeOffset? LastScanUtc,
    string? Message);

/// <summary>
/// Having no members, every instance of this record compares equal to every other.
/// </summary>
public sealed record GetPatchStatusRequest();
public sealed record GetPatchStatusResponse(PatchStatusDto Status);
public sealed record RescanPatchesRequest();
public sealed record RescanPatchesResponse(PatchStatusDto Status);

public sealed record BrowserPrivacyDto(
    string Browser,
    bool ProfileFound,
    string? SafeBrowsing,
    string? DefaultSearch,
    string? ThirdPartyCookies,
    bool AutofillEnabled,
    int ExtensionCount,
    bool SavedPasswordsPresent,
    string? Note);
