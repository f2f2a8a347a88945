namespace LanteLin.Contracts;

/// <summary>
/// Request body for <c>POST /v1/self-defense/apply</c>; no fields; every
/// supported PE goes through the same deny-DELETE+RENAME hardening pass.
/// </summary>
public sealed record ApplySelfDefenseHardeningRequest;

/// <summary>
/// Per-target outcome of a hardening pass.
/// </summary>
public sealed record ApplySelfDefenseHardeningResponse(
    string Overall,
    IReadOnlyList<TamperHardeningTargetResultDto> Targets);

/// <summary>
/// Request body for <c>POST /v1/self-defense/relax</c>; no fields; v1 has
/// no per-process targeting at this layer (the orchestrator wraps the
/// operation with its <see cref="Operation.RelaxSelfDefense"/> gate).
/// </summary>
public sealed record RelaxSelfDefenseHardeningRequest;

/// <summary>Per-target outcome on a relax.</summary>
public sealed record RelaxSelfDefenseHardeningResponse(
    string Overall,
    IReadOnlyList<TamperHardeningTargetResultDto> Targets);

/// <summary>
/// Query parameters for <c>GET /v1/self-defense/status</c>. M8: adds an
/// optional <c>maxAudit</c> cap (default 50) so the GUI's Self-Defense
/// screen can render the recent audit window without forcing the agent
/// to dump its entire ring buffer.
/// </summary>
/// <param name="MaxAudit">
/// Maximum recent audit records to include in the response. Default 50.
/// </param>
public sealed record GetSelfDefenseHardeningStatusRequest(int MaxAudit = 50);

/// <summary>
/// Read-only snapshot of the per-target hardening state plus a slice of
/// the recent audit ring. M8: <see cref="RecentAudit"/> is sourced from
/// the agent's in-memory ring buffer (see
/// <c>LanteLinTamperHardeningAuditBuffer</c>) so a GUI following a
/// specific teardown can correlate the per-target outcome with the
/// agent's per-recipe audit lines.
/// </summary>
public sealed record GetSelfDefenseHardeningStatusResponse(
    IReadOnlyList<TamperHardeningTargetStateDto> Targets,
    IReadOnlyList<TamperHardeningAuditRecordDto> RecentAudit);
