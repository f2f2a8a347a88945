/*
 * Checks three gates in order: consent, then at least one request, then an enabled feature with an
 * active, configured provider that supports email lookup. The first gate that fails returns that
 * status through BreachLookupOutcome.Of. Otherwise the requests are sent to the provider in
 * batches of at most MaxBatch, each batch under its own timeout. Every usable match becomes a
 * BreachEvidence carrying the provider name, Medium confidence and a time from the injected clock.
 * Any provider exception ends the whole lookup as Error.
 */
using UiConsent = LanteLin.Core.CloudIntelligence.DarkWeb.BreachConsent;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// The consent-gated breach lookup. Does nothing (and reports why) unless consent is granted, the
/// feature is enabled, and the active provider supports email lookups. Batched, each batch under a timeout.
/// </summary>
public sealed class BreachIntelligenceService
{
    private readonly IBreachProviderRegistry _registry;
    private readonly BreachIntelligenceOptions _options;
    private readonly Func<DateTimeOffset> _now;

    public BreachIntelligenceService(IBreachProviderRegistry registry, BreachIntelligenceOptions options, Func<DateTimeOffset>? now = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Whether a breach lookup is currently possible (enabled, a configured provider can run it).</summary>
    public bool IsAvailable =>
        _options.Enabled && _registry.Active is { } p && p.IsConfigured && (p.Capabilities & BreachProviderCapabilities.EmailLookup) != 0;

    /// <summary>
    /// Runs a consent-gated, batched, bounded breach lookup.
    /// Every non-Found outcome carries an empty evidence list; never throws.
    /// </summary>
    public async Task<BreachLookupOutcome> LookupAsync(
        IReadOnlyList<BreachRequest> requests, UiConsent? consent, CancellationToken cancellationToken = default)
    {
        // Consent is checked first, so a call without consent reports NotConsented even when there
        // are no requests or the provider is offline.
        if (consent is null || !consent.IsGranted)
        {
            return BreachLookupOutcome.Of(BreachLookupStatus.NotConsented);
        }

        if (requests is null || requests.Count == 0)
        {
            return BreachLookupOutcome.Of(BreachLookupStatus.NoMatches);
        }

        var provider = _registry.Active;
        // This is the same test as IsAvailable, but it is applied to the single Active value read
        // above, so the provider used below is the one that passed.
        if (!_options.Enabled || provider is null || !provider.IsConfigured || (provider.Capabilities & BreachProviderCapabilities.EmailLookup) == 0)
        {
            return BreachLookupOutcome.Of(BreachLookupStatus.Offline);
        }

        var evidence = new List<BreachEvidence>();
        // Math.Max stops a zero or negative MaxBatch from giving Chunk a step of zero, which would
        // loop forever. With 5 requests and MaxBatch 2, the batches hold 2, 2 and 1 requests.
        foreach (var batch in Chunk(requests, Math.Max(1, _options.MaxBatch)))
        {
            IReadOnlyList<BreachLookupResult> results;
            try
            {
                // The linked source cancels the batch on either the caller's token or the timeout,
                // and the timeout restarts for each batch. A cancellation comes out as an
                // exception caught below, so it gives Error instead of propagating.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(_options.LookupTimeout);
                results = await provider.LookupAsync(batch, cts.Token).ConfigureAwait(false);
            }
            catch
            {
                // Returning here drops any evidence already gathered from earlier batches.
                return BreachLookupOutcome.Of(BreachLookupStatus.Error);
            }

            if (results is not null)
            {
                foreach (var result in results)
                {
                    // A result without a handle is skipped, because the evidence is keyed by
                    // correlation handle.
                    if (result is null || string.IsNullOrWhiteSpace(result.CorrelationHandle) || result.Matches is null)
                    {
                        continue;
                    }

                    foreach (var m in result.Matches)
                    {
                        if (m is null || string.IsNullOrWhiteSpace(m.BreachName))
                        {
                            continue;
                        }

                        // The data classes are copied into a new list, and a null list becomes an
                        // empty one. The clock is read once per match.
                        evidence.Add(new BreachEvidence(
                            CorrelationHandle: result.CorrelationHandle,
                            BreachName: m.BreachName,
                            BreachDateUtc: m.BreachDateUtc,
                            DataClasses: m.DataClasses?.ToList() ?? new List<string>(),
                            ProviderName: provider.Name,
                            Confidence: LanteLin.Contracts.DetectionConfidence.Medium,
                            ObservedUtc: _now()));
                    }
                }
            }
        }

        // Found needs at least one match that passed the filters. Provider results that were all
        // filtered out still report NoMatches.
        return new BreachLookupOutcome(evidence.Count > 0 ? BreachLookupStatus.Found : BreachLookupStatus.NoMatches, evidence);
    }

    /// <summary>
    /// Each batch is returned as its own list. Skip walks from the start of the source again for
    /// every batch.
    /// </summary>
    private static IEnumerable<IReadOnlyList<BreachRequest>> Chunk(IReadOnlyList<BreachRequest> source, int size)
    {
        for (var i = 0; i < source.Count; i += size)
        {
            yield return source.Skip(i).Take(size).ToList();
        }
    }
}
