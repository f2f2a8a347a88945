/*
 * Fetches the CISA known-exploited catalog as raw text and uses it to flag findings. KevEnricher
 * reads the cached catalog first and downloads it only on a miss or a stale entry. It parses the
 * catalog into a case-insensitive set of CVE ids and marks each finding whose CveId is in that
 * set. Any failure other than cancellation leaves the findings as they were and reports an Error
 * status.
 */
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.VulnAssessment.Intelligence;

/// <summary>Reads the CISA Known Exploited Vulnerabilities catalog (JSON feed).</summary>
public sealed class KevHttpClient
{
    public const string FeedUrl = "https://www.cisa.gov/sites/default/files/feeds/known_exploited_vulnerabilities.json";

    private readonly HttpClient _http;

    public KevHttpClient(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// <summary>
    /// GetStringAsync throws on a non-success HTTP status; EnrichAsync catches and reports it.
    /// </summary>
    public Task<string> GetCatalogAsync(CancellationToken cancellationToken) => _http.GetStringAsync(FeedUrl, cancellationToken);
}

/// <summary>
/// Marks CVE findings that CISA lists as known exploited. The catalog is read once a day (cached);
/// when it cannot be read the findings pass through unchanged and the status says so.
/// </summary>
public sealed class KevEnricher : IFindingEnricher
{
    private const string CacheKey = "kev-catalog";

    private readonly KevHttpClient _client;
    private readonly KevCacheStore _cache;
    private readonly Func<DateTimeOffset> _nowUtc;

    public KevEnricher(KevHttpClient client, KevCacheStore cache, Func<DateTimeOffset>? nowUtc = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public string Id => "cisa-kev";

    public async Task<IntelligenceResult> EnrichAsync(IReadOnlyList<VulnerabilityFinding> findings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(findings);
        HashSet<string> known;
        try
        {
            var json = _cache.Read(CacheKey, _nowUtc());
            if (json is null)
            {
                json = await _client.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
                known = ParseCatalog(json);
                // The cache is written only after the parse succeeds, so a body that cannot be
                // parsed is never cached and the next call downloads again.
                _cache.Write(CacheKey, json);
            }
            else
            {
                known = ParseCatalog(json);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new IntelligenceResult(findings, new VulnProviderStatus(Id, VulnProviderState.Error.ToString(),
                "The CISA KEV catalog could not be read; known-exploited flags are missing."));
        }

        // Findings with no CveId pass unchanged. The flag is only ever set to true here, never
        // cleared.
        var enriched = findings
            .Select(f => f.CveId is not null && known.Contains(f.CveId) ? f with { KnownExploited = true } : f)
            .ToArray();
        return new IntelligenceResult(enriched, new VulnProviderStatus(Id, VulnProviderState.Ok.ToString(), null, _nowUtc()));
    }

    /// <summary>The CVE ids of the catalog's <c>vulnerabilities[].cveID</c>.</summary>
    public static HashSet<string> ParseCatalog(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // The case-insensitive comparer lets a lower-case CVE id in a finding still match the
        // catalog.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (doc.RootElement.TryGetProperty("vulnerabilities", out var vulns))
        {
            foreach (var v in vulns.EnumerateArray())
            {
                // Entries without a cveID, or with a null value, are skipped. A non-array or
                // non-string value throws, and EnrichAsync turns that into an Error status.
                if (v.TryGetProperty("cveID", out var id) && id.GetString() is { } s) set.Add(s);
            }
        }

        return set;
    }
}
