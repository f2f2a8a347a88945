/*
 * Request and response records for listing software changes and for accepting or resetting a
 * software baseline, with each response following its request.
 */
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

// ── Cambios de Software ──────────────────────────────────────

public sealed record GetSoftwareChangesRequest(int Max = 100);

/// <summary>
/// Carries the baseline state as text and two separate lists of the same item type, Drift and
/// Audit.
/// </summary>
public sealed record GetSoftwareChangesResponse(
    string BaselineState,
    IReadOnlyList<SoftwareChangeItemDto> Drift,
    IReadOnlyList<SoftwareChangeItemDto> Audit);

// ── Baseline ─────────────────────────────────────────────────

public sealed record AcceptSoftwareBaselineRequest();

/// <summary>
/// Reports a change count alongside the success flag.
/// </summary>
public sealed record AcceptSoftwareBaselineResponse(bool Success, int PromotedChanges);

public sealed record ResetSoftwareBaselineRequest();

public sealed record ResetSoftwareBaselineResponse(bool Success);
