using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>Installed-file integrity (tamper) status, shaped for the GUI.</summary>
/// <param name="TotalAssets">Total protected files.</param>
/// <param name="PresentAssets">Protected files currently present.</param>
/// <param name="Changes">File-level change items for the baseline view.</param>
/// <param name="BaselineState">The state of the integrity baseline.</param>
/// <param name="PostureStatus">The surface-coverage posture verdict.</param>
/// <param name="PostureFindings">Hardening/gap findings.</param>
/// <param name="LastScanUtc">Most recent integrity scan, or <c>null</c> if never scanned.</param>
/// <param name="Message">A plain-language one-liner.</param>
public sealed record TamperStatusDto(
    int TotalAssets,
    int PresentAssets,
    IReadOnlyList<TamperChangeDto> Changes,
    string BaselineState,
    string PostureStatus,
    IReadOnlyList<TamperPostureFindingDto> PostureFindings,
    DateTimeOffset? LastScanUtc,
    string Message);

/// <summary>Request the installed-file integrity (tamper) status.</summary>
public sealed record GetTamperStatusRequest;

/// <summary>
/// Reply to GetTamperStatusRequest. Status is the whole snapshot, so the GUI renders from it alone
/// without a second call.
/// </summary>
public sealed record GetTamperStatusResponse(TamperStatusDto Status);

/// <summary>Rescan installed-file integrity and return the refreshed tamper status.</summary>
public sealed record RescanTamperRequest;

/// <summary>
/// Reply to RescanTamperRequest. It has the same shape as the status reply, so one view can show
/// either; Status reflects the state after the rescan, and LastScanUtc should then be non-null.
/// </summary>
public sealed record RescanTamperResponse(TamperStatusDto Status);

/// <summary>One protected target and its state after a hardening run.</summary>
public sealed record TamperHardeningTargetResultDto(string Target, string Outcome);

/// <summary>Live hardening state for one protected target.</summary>
public sealed record TamperHardeningTargetStateDto(string Target, bool Hardened);

/// <summary>A local hardening audit record.</summary>
public sealed record TamperHardeningAuditRecordDto(
    DateTimeOffset TimestampUtc,
    string Action,
    string Target,
    string Outcome);
