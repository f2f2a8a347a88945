using LanteLin.Contracts;

namespace LanteLin.Core.Tamper;

/// <summary>
/// Command handler for the admin-only self-defense hardening mutation (REQ-SEC-SELFDEFENSE-001). It drives the
/// injected <see cref="ITamperHardeningService"/> and maps the core result to the wire DTOs. Registered
/// <c>MutatesState = true, RequiresElevation = true</c> in <c>CommandClassificationPolicy</c> — both gates fire
/// inside <c>ServiceHost</c> BEFORE this handler runs (the type-safe classification arm pins those flags in the
/// build, the runtime arm at the host's elevation+mutation pipeline). Thin and host-free; testable without
/// elevation (an injected fake <see cref="ITamperHardeningService"/> stands in for the platform surface).
/// Mirrors the sibling mutating-command handlers.
/// </summary>
public sealed class TamperHardeningCommandHandler : ITamperHardeningCommandHandler
{
    private readonly ITamperHardeningService _service;

    public TamperHardeningCommandHandler(ITamperHardeningService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public async Task<ApplySelfDefenseHardeningResponse> ApplyAsync(ApplySelfDefenseHardeningRequest request, CancellationToken cancellationToken)
    {
        // The request is not read here; elevation and mutation gating happen in the host before
        // this handler is called.
        var result = await _service.ApplyAsync(cancellationToken).ConfigureAwait(false);
        // The overall outcome and per-target outcomes cross the wire as enum names; renaming an
        // enum member changes the wire text.
        return new ApplySelfDefenseHardeningResponse(result.Overall.ToString(), ToTargetDtos(result));
    }

    public async Task<RelaxSelfDefenseHardeningResponse> RelaxAsync(RelaxSelfDefenseHardeningRequest request, CancellationToken cancellationToken)
    {
        var result = await _service.RelaxAsync(cancellationToken).ConfigureAwait(false);
        return new RelaxSelfDefenseHardeningResponse(result.Overall.ToString(), ToTargetDtos(result));
    }

    /// <summary>
    /// The work is synchronous, so the result is wrapped with Task.FromResult; the cancellation
    /// token is not observed.
    /// </summary>
    public Task<GetSelfDefenseHardeningStatusResponse> GetStatusAsync(GetSelfDefenseHardeningStatusRequest request, CancellationToken cancellationToken)
    {
        // Observation-only: no elevation consulted, no FS/ACL/service-SDDL change (AC-4), no mutation.
        var status = _service.GetStatus();
        var targets = status.Targets.Select(t => new TamperHardeningTargetStateDto(t.Target, t.Hardened)).ToArray();
        // MaxAudit is passed straight to the service; this handler applies no bounds of its own.
        var audit = _service.ReadAudit(request.MaxAudit)
            .Select(r => new TamperHardeningAuditRecordDto(r.TimestampUtc, r.Action.ToString(), r.Target, r.Outcome.ToString()))
            .ToArray();
        return Task.FromResult(new GetSelfDefenseHardeningStatusResponse(targets, audit));
    }

    private static TamperHardeningTargetResultDto[] ToTargetDtos(TamperHardeningResult result) =>
        result.Targets.Select(t => new TamperHardeningTargetResultDto(t.Target, t.Outcome.ToString())).ToArray();
}
