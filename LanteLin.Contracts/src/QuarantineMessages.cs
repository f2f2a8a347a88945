/*
 * Records describing quarantined files and the outcome of actions on them, plus request and
 * response pairs for listing items, fetching one by Id, and restoring one.
 */
namespace LanteLin.Contracts;

/// <summary>A file currently inside the quarantine vault.</summary>
public sealed record QuarantineItem(
    string Id,
    string OriginalPath,
    string QuarantinedPath,
    string ThreatName,
    string EngineName,
    ThreatCategory Category,
    ThreatSeverity Severity,
    QuarantineStatus Status,
    DateTimeOffset DetectedAt,
    DateTimeOffset? QuarantinedAt,
    string Sha256,
    string? OriginalFileName = null,
    long? OriginalSize = null);

/// <summary>
/// Error is null exactly when Success is true; ItemId may be null on failure.
/// </summary>
public sealed record QuarantineActionResult(
    bool Success,
    string? Error,
    string? ItemId)
{
    public static QuarantineActionResult Ok(string itemId) => new(true, null, itemId);
    public static QuarantineActionResult Fail(string error, string? itemId = null) => new(false, error, itemId);
}

/// <summary>
/// Has no fields, so a listing takes no parameters.
/// </summary>
public sealed record ListQuarantineRequest;
public sealed record ListQuarantineResponse(IReadOnlyList<QuarantineItem> Items);

public sealed record GetQuarantineItemRequest(string Id);
public sealed record GetQuarantineItemResponse(QuarantineItem Item);

/// <summary>
/// AddExclusion defaults to false, so a plain restore adds no exclusion; ExclusionScope then
/// defaults to Path.
/// </summary>
public sealed record RestoreQuarantineRequest(
    string Id,
    bool Overwrite,
    string? AlternatePath = null,
    bool AddExclusion = false,
    ExclusionScope ExclusionScope = ExclusionScope.Path);
