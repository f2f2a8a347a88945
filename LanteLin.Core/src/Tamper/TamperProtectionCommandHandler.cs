using LanteLin.Contracts;

namespace LanteLin.Core.Tamper;

/// <summary>
/// Command handler for the self-tamper read-only commands (REQ-SEC-TAMPER-005). <c>GetTamperStatusAsync</c> returns
/// the last cached scan, lazily running one (deterministic baseline bootstrap) if none has been captured yet —
/// reads only, NEVER elevation-gated and NEVER opens <c>CloseSignal</c> (fail-open conserved). <c>RescanTamperAsync</c>
/// forces a fresh scan. Thin and host-free; fed by the real <see cref="ITamperProtectionService"/> in production and
/// a fake/known service in tests.
/// </summary>
public sealed class TamperProtectionCommandHandler : ITamperProtectionCommandHandler
{
    private readonly ITamperProtectionService _service;

    public TamperProtectionCommandHandler(ITamperProtectionService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public async Task<GetTamperStatusResponse> GetStatusAsync(GetTamperStatusRequest request, CancellationToken cancellationToken)
    {
        // A cached result is returned as is, however old; only RescanAsync forces a fresh scan.
        var result = _service.LastResult;
        // Concurrent first calls can each start a scan, since nothing here serializes this check.
        if (result is null)
            result = await _service.ScanAsync(cancellationToken).ConfigureAwait(false);

        return new GetTamperStatusResponse(ToDto(result));
    }

    public async Task<RescanTamperResponse> RescanAsync(RescanTamperRequest request, CancellationToken cancellationToken)
    {
        var result = await _service.ScanAsync(cancellationToken).ConfigureAwait(false);
        return new RescanTamperResponse(ToDto(result));
    }

    private static TamperStatusDto ToDto(TamperScanResult result)
    {
        var changes = result.Changes.Select(c => new TamperChangeDto(
            c.Type.ToString(), c.AssetId, c.Path, c.Category.ToString())).ToArray();
        var findings = result.Posture.Findings.Select(f => new TamperPostureFindingDto(
            f.Id, f.Message, f.IsConcern)).ToArray();
        // Total asset count and existing asset count are both derived here from the same Assets
        // list, so they always refer to one scan.
        return new TamperStatusDto(
            result.Assets.Count,
            result.Assets.Count(a => a.Exists),
            changes,
            result.BaselineState.ToString(),
            result.Posture.Status.ToString(),
            findings,
            result.ScannedAtUtc,
            result.Message);
    }
}
