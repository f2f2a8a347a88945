namespace LanteLin.Contracts;

public sealed record InstallUpdateRequest(string ReleaseId);
/// <summary>
/// Install, approve, check and status replies all return the same UpdateStatusDto, so the interface
/// renders every outcome identically.
/// </summary>
public sealed record InstallUpdateResponse(UpdateStatusDto Status);

/// <summary>
/// v2 M-14: operator approval for an Approved release awaiting install
/// confirmation.
/// </summary>
public sealed record ApproveUpdateRequest(string ReleaseId);
public sealed record ApproveUpdateResponse(UpdateStatusDto Status);

/// <summary>
/// v2 M-14: ask the updater to check for new releases immediately (used
/// after operator visits the download center).
/// </summary>
public sealed record CheckForUpdatesRequest();
public sealed record CheckForUpdatesResponse(UpdateStatusDto Status);

/// <summary>
/// Empty request records keep every operation on the uniform request/response pair pattern.
/// </summary>
public sealed record GetUpdateStatusRequest();
public sealed record GetUpdateStatusResponse(UpdateStatusDto Status);
