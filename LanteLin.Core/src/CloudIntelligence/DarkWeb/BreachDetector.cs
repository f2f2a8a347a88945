using UiConsent = LanteLin.Core.CloudIntelligence.DarkWeb.BreachConsent;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// Evidence-driven enrichment: look the account handles up, feed any exposures into the breach
/// evidence source, and return the outcome (for status UI). It never runs a scan.
/// </summary>
public sealed class BreachDetector
{
    private readonly BreachIntelligenceService _service;
    private readonly BreachEvidenceSource _evidence;

    public BreachDetector(BreachIntelligenceService service, BreachEvidenceSource evidence)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _evidence = evidence ?? throw new ArgumentNullException(nameof(evidence));
    }

    public async Task<BreachLookupOutcome> EnrichAsync(
        IReadOnlyList<BreachRequest> requests, UiConsent consent, CancellationToken cancellationToken = default)
    {
        var outcome = await _service.LookupAsync(requests, consent, cancellationToken).ConfigureAwait(false);
        // Only a Found outcome carries evidence; every other status has an empty list, so skipping
        // Submit loses nothing.
        if (outcome.Status == BreachLookupStatus.Found)
        {
            _evidence.Submit(outcome.Evidence);
        }

        // The outcome is returned whatever its status so the caller can show why no lookup
        // happened.
        return outcome;
    }
}
