namespace LanteLin.Core.CloudIntelligence;

/// <summary>
/// Orchestrates cloud reputation enrichment: fetch verdicts via the service, then feed them to the
/// <see cref="CloudReputationEvidenceSource"/> so the local engine can corroborate. Verdicts are facts; nothing
/// here acts on them.
/// </summary>
public sealed class CloudReputationDetector
{
    private readonly CloudReputationService _service;
    private readonly CloudReputationEvidenceSource _evidence;

    public CloudReputationDetector(CloudReputationService service, CloudReputationEvidenceSource evidence)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _evidence = evidence ?? throw new ArgumentNullException(nameof(evidence));
    }

    /// <summary>Looks up reputation and feeds the verdicts in as corroborating evidence.</summary>
    public async Task<IReadOnlyList<CloudReputation>> EnrichAsync(
        IReadOnlyList<CloudReputationRequest> requests, CancellationToken cancellationToken = default)
    {
        var reps = await _service.LookupAsync(requests, cancellationToken).ConfigureAwait(false);
        // Evidence is submitted before returning, so an on-demand check also feeds the local
        // engine.
        _evidence.Submit(reps); // Submit stores only verdicts that provide evidence
        return reps;
    }
}
