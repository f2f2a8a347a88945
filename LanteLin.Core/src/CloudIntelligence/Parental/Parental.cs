/*
 * Looks up content categories for destinations and turns them into evidence records that parental
 * policy can act on. ClassifyAsync first answers each request from the shared CategoryCache, then
 * sends the misses to the registry's active provider in batches. Provider answers are normalized,
 * written back into the cache and reported as evidence. ParentalProfile supplies the set of
 * blocked categories that the evidence is checked against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanteLin.Contracts;

namespace LanteLin.Core.CloudIntelligence.Parental
{
    /// <summary>
    /// The destination is trimmed and lower-cased here, so cache keys and provider matches compare
    /// equal regardless of how callers wrote it; for example " Example.COM " becomes "example.com".
    /// </summary>
    public sealed record CategoryRequest
    {
        public CategoryRequest(string destination)
        {
            if (string.IsNullOrWhiteSpace(destination))
                throw new ArgumentException("A destination (host/domain or IP) is required.", nameof(destination));
            Destination = destination.Trim().ToLowerInvariant();
        }
        public string Destination { get; }
    }

    public sealed record CategoryMatch(string Destination, IReadOnlyList<string> CategoryIds);

    /// <summary>
    /// One record per destination and category pair; CacheAge is set only when the category came
    /// from the cache.
    /// </summary>
    public sealed record CategoryEvidence(
        string Destination,
        string CategoryId,
        string ProviderName,
        DetectionConfidence Confidence,
        DateTimeOffset ObservedUtc,
        TimeSpan? CacheAge);

    public sealed record CategoryIntelligenceOptions
    {
        public bool Enabled { get; init; }
        public TimeSpan LookupTimeout { get; init; } = TimeSpan.FromSeconds(3);
        public TimeSpan CacheTtl { get; init; } = TimeSpan.FromHours(12);
        public int CacheCapacity { get; init; } = 4096;
        public int MaxBatch { get; init; } = 32;
    }

    public sealed class CategoryIntelligenceService
    {
        private readonly ICategoryProviderRegistry _registry;
        private readonly CategoryCache _cache;
        private readonly CategoryIntelligenceOptions _options;
        /// <summary>
        /// Clock used to stamp ObservedUtc; tests can inject a fixed time.
        /// </summary>
        private readonly Func<DateTimeOffset> _now;

        public CategoryIntelligenceService(
            ICategoryProviderRegistry registry,
            CategoryCache cache,
            CategoryIntelligenceOptions options,
            Func<DateTimeOffset>? now = null)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Uses the same three checks as the lookup gate in ClassifyAsync: enabled, configured
        /// provider, and domain categorization capability.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                if (!_options.Enabled)
                    return false;
                ICategoryProvider? provider = _registry.Active;
                if (provider == null || !provider.IsConfigured)
                    return false;
                return (provider.Capabilities & CategoryProviderCapabilities.DomainCategorization) != 0;
            }
        }

        /// <summary>
        /// Returns evidence for cached hits and for provider answers; requests with no answer
        /// produce nothing and raise no error.
        /// </summary>
        public async System.Threading.Tasks.Task<IReadOnlyList<CategoryEvidence>> ClassifyAsync(
            IReadOnlyList<CategoryRequest> requests,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            if (requests == null || requests.Count == 0)
                return Array.Empty<CategoryEvidence>();

            var evidence = new List<CategoryEvidence>();
            var misses = new List<CategoryRequest>();

            foreach (CategoryRequest request in requests)
            {
                // Null entries in the list are skipped.
                if (request == null)
                    continue;
                // Cache hits are reported with "(cache)" as the provider name and the age returned
                // by the cache.
                if (_cache.TryGet(request.Destination, out IReadOnlyList<string> cached, out TimeSpan cachedAge))
                {
                    evidence.AddRange(ToEvidence(request.Destination, cached, "(cache)", cachedAge));
                    continue;
                }
                misses.Add(request);
            }

            // When every request hits the cache the provider is never consulted, so cached results
            // are still returned while the feature is disabled.
            if (misses.Count == 0)
                return evidence;

            ICategoryProvider? provider = _registry.Active;
            bool canLookup = _options.Enabled
                && provider != null
                && provider.IsConfigured
                && (provider.Capabilities & CategoryProviderCapabilities.DomainCategorization) != 0;
            if (!canLookup)
                return evidence;

            // Math.Max keeps a zero or negative MaxBatch from stalling Chunk; with 70 misses and
            // MaxBatch 32 the batches hold 32, 32 and 6 requests.
            foreach (IReadOnlyList<CategoryRequest> batch in Chunk(misses, Math.Max(1, _options.MaxBatch)))
            {
                IReadOnlyList<CategoryMatch>? response = null;
                // Any exception, including the cancellation from LookupTimeout or from the
                // caller's token, ends the whole call with the evidence gathered so far; later
                // batches are not sent.
                try
                {
                    using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // The timeout applies to each batch separately, not to the whole call.
                    cts.CancelAfter(_options.LookupTimeout);
                    response = await provider!.LookupAsync(batch, cts.Token).ConfigureAwait(false);
                }
                catch
                {
                    return evidence;
                }

                if (response == null)
                    continue;

                // Entries whose destinations normalize to the same key have their categories
                // merged into one list.
                Dictionary<string, IReadOnlyList<string>> byDestination = response
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Destination) && r.CategoryIds != null)
                    .GroupBy(r => r.Destination.Trim().ToLowerInvariant(), StringComparer.Ordinal)
                    .ToDictionary(
                        g => g.Key,
                        g => (IReadOnlyList<string>)g.SelectMany(r => r.CategoryIds).ToList(),
                        StringComparer.Ordinal);

                foreach (CategoryRequest request in batch)
                {
                    // Destinations missing from the response, or answered with no categories, are
                    // not cached, so they are asked again on the next call.
                    if (!byDestination.TryGetValue(request.Destination, out IReadOnlyList<string>? categories)
                        || categories.Count == 0)
                        continue;

                    // Example: [" Adult", "adult", ""] becomes ["adult"].
                    List<string> normalized = categories
                        .Where(c => !string.IsNullOrWhiteSpace(c))
                        .Select(c => c.Trim().ToLowerInvariant())
                        .Distinct()
                        .ToList();

                    // The cache stores the normalized list, so later hits return the same form as
                    // this fresh answer.
                    _cache.Put(request.Destination, normalized);
                    evidence.AddRange(ToEvidence(request.Destination, normalized, provider!.Name, cacheAge: null));
                }
            }

            return evidence;
        }

        private IEnumerable<CategoryEvidence> ToEvidence(
            string destination,
            IReadOnlyList<string> categories,
            string providerName,
            TimeSpan? cacheAge)
        {
            // Every item gets Probable confidence; blank category ids are dropped.
            return categories
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => new CategoryEvidence(destination, c, providerName, DetectionConfidence.Probable, _now(), cacheAge));
        }

        /// <summary>
        /// Each chunk is copied into its own list.
        /// </summary>
        private static IEnumerable<IReadOnlyList<CategoryRequest>> Chunk(IReadOnlyList<CategoryRequest> source, int size)
        {
            for (int i = 0; i < source.Count; i += size)
                yield return source.Skip(i).Take(size).ToList();
        }
    }

    public sealed record ParentalProfile(string ProfileId, string DisplayName, IReadOnlyCollection<string> BlockedCategories)
    {
        public bool Blocks(string categoryId)
        {
            // Matching ignores case; a null or blank category id never blocks.
            return !string.IsNullOrWhiteSpace(categoryId)
                && BlockedCategories.Any(c => string.Equals(c, categoryId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
