namespace LanteLin.Contracts;

/// <summary>One asset's change.</summary>
public sealed record TamperChangeDto(
    string ChangeType,
    string AssetId,
    string Path,
    string Category);

/// <summary>One tamper-posture finding.</summary>
public sealed record TamperPostureFindingDto(
    string Id,
    string Message,
    bool IsConcern);
