/*
 * Resolves hash reputations for a batch of requests and keeps results in request order. Null or
 * invalid entries become Unknown. Cache hits are used directly. The rest go to the registry's
 * active provider in chunks, each chunk with its own timeout. Each provider answer is normalised
 * and cached, and any hash the provider did not answer becomes Unknown. Timestamps come from the
 * injected clock.
 */
using LanteLin.Contracts;
namespace LanteLin.Core.CloudIntelligence;
public sealed class CloudReputationService
{
    private readonly ICloudProviderRegistry _registry;
    private readonly CloudReputationCache _cache;
    private readonly CloudReputationOptions _options;
    private readonly Func<DateTimeOffset> _now;

    public CloudReputationService(ICloudProviderRegistry registry, CloudReputationCache cache, CloudReputationOptions options, Func<DateTimeOffset>? now = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsCloudAvailable
    {
        get
        {
            if (!_options.Enabled) return false;
            var provider = _registry.Active;
            return provider is not null && provider.IsConfigured && (provider.Capabilities & CloudProviderCapabilities.HashReputation) != 0;
        }
    }

    /// <summary>
    /// Wraps the request in a one-element batch; slot 0 is always filled, with Unknown if the
    /// request is null.
    /// </summary>
    public async Task<CloudReputation> LookupAsync(CloudReputationRequest request, CancellationToken cancellationToken = default) =>
        (await LookupAsync(new[] { request }, cancellationToken).ConfigureAwait(false))[0];

    public async Task<IReadOnlyList<CloudReputation>> LookupAsync(IReadOnlyList<CloudReputationRequest> requests, CancellationToken cancellationToken = default)
    {
        if (requests is null || requests.Count == 0) return Array.Empty<CloudReputation>();

        // Each slot is filled exactly once: as Unknown, from the cache, or by the provider pass.
        var results = new CloudReputation[requests.Count];
        var pending = new List<int>();
        for (var index = 0; index < requests.Count; index++)
        {
            var request = requests[index];
            if (request is null || !CloudEgress.IsValidSha256(request.Sha256))
                { results[index] = CloudReputation.UnknownFor(request?.Sha256 ?? string.Empty, _now()); continue; }
            if (_cache.TryGet(request.Sha256, out var cached)) { results[index] = cached!; continue; }
            pending.Add(index);
        }
        // If everything was resolved locally, the provider is never consulted.
        if (pending.Count == 0) return results;

        // The provider is read once, so the one checked here is the one queried, even if the
        // registry changes during the call.
        var provider = _registry.Active;
        if (!_options.Enabled || provider is null || !provider.IsConfigured || (provider.Capabilities & CloudProviderCapabilities.HashReputation) == 0)
        {
            foreach (var index in pending) results[index] = CloudReputation.UnknownFor(requests[index].Sha256, _now());
            return results;
        }

        // Math.Max guards against a zero or negative MaxBatch, which would stop Chunk from
        // advancing. With 130 pending and MaxBatch 64, the batches hold 64, 64 and 2.
        foreach (var batch in Chunk(pending, Math.Max(1, _options.MaxBatch)))
        {
            var byHash = await QueryBatchAsync(provider, batch, requests, cancellationToken).ConfigureAwait(false);
            foreach (var index in batch)
            {
                var sha = requests[index].Sha256;
                if (byHash.TryGetValue(sha, out var remote))
                {
                    var hardened = Harden(remote, sha, provider.Name);
                    results[index] = hardened;
                    // Only provider answers are cached; an Unknown from a miss is not, so that
                    // hash is queried again next time.
                    _cache.Put(hardened);
                }
                else results[index] = CloudReputation.UnknownFor(sha, _now());
            }
        }
        return results;
    }

    private async Task<IReadOnlyDictionary<string, CloudReputation>> QueryBatchAsync(ICloudReputationProvider provider, IReadOnlyList<int> batch, IReadOnlyList<CloudReputationRequest> requests, CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, CloudReputation>(StringComparer.Ordinal);
        IReadOnlyList<CloudReputation>? batchResults;
        try
        {
            // The linked token fires on the caller's cancellation or after LookupTimeout,
            // whichever comes first.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linked.CancelAfter(_options.LookupTimeout);
            var pack = batch.Select(i => requests[i]).ToList();
            batchResults = await provider.LookupAsync(pack, linked.Token).ConfigureAwait(false);
        }
        catch { return map; }
        if (batchResults is null) return map;
        foreach (var result in batchResults)
            if (result is not null && CloudEgress.IsValidSha256(result.Sha256)) map[result.Sha256.ToLowerInvariant()] = result;
        return map;
    }

    private CloudReputation Harden(CloudReputation reputation, string sha256, string providerName)
    {
        // Enum values outside the defined set, such as a cast integer, fall back to Unknown and
        // Low.
        var verdict = Enum.IsDefined(reputation.Verdict) ? reputation.Verdict : CloudReputationVerdict.Unknown;
        var confidence = Enum.IsDefined(reputation.Confidence) ? reputation.Confidence : DetectionConfidence.Low;
        if (verdict == CloudReputationVerdict.Unknown) confidence = DetectionConfidence.Low;
        // The requested hash, the registered provider name and the local clock replace whatever
        // the provider reported.
        return new CloudReputation(sha256, verdict, confidence, providerName, _now(), null);
    }

    private static IEnumerable<IReadOnlyList<int>> Chunk(IReadOnlyList<int> source, int size)
    {
        // Each chunk is copied to its own list and produced lazily, so batches are built and
        // queried one at a time.
        for (var i = 0; i < source.Count; i += size) yield return source.Skip(i).Take(size).ToList();
    }
}
