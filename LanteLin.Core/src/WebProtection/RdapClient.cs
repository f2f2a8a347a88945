/*
 * Normalises a registrable domain and returns a cached answer when there is one. Otherwise it maps
 * the domain's last label to an RDAP base URL through a shared in-memory bootstrap map, fetches
 * the domain record, and parses the first registration date, the status strings and the first
 * registrar's handle. Network, HTTP, parse, timeout and cancellation failures come back as
 * Unavailable or Degraded values rather than exceptions. The bootstrap map and its load time are
 * instance state refreshed under a semaphore. A single timeout covers both the bootstrap fetch and
 * the domain request.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using LanteLin.Core.Hosting;

namespace LanteLin.Core.WebProtection;

/// <summary>
/// IANA-bootstrap RDAP: learn the RDAP base for the domain's TLD from the IANA
/// bootstrap file, then GET `{base}domain/{domain}` and read the registration
/// event and first registrar. The bootstrap is cached in memory (7-day TTL), the
/// per-domain answer on disk (14-day TTL), and only successes are cached — a
/// flaky RDAP must be retried, not memorised.
///
/// Privacy: only the registrable domain is sent (never a path, query, or the user);
/// each registry sees a single domain query at most once per cache window.
/// </summary>
public sealed class RdapClient : IRdapClient
{
    private const string BootstrapUrl = "https://data.iana.org/rdap/dns.json";

    private readonly HttpClient _http;
    private readonly RdapCacheStore _cache;
    private readonly IServiceLog _log;
    /// <summary>
    /// Injectable clock used both for disk-cache expiry and for bootstrap age.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc;
    /// <summary>
    /// One budget for the whole lookup, because the bootstrap and domain requests share the same
    /// linked token source.
    /// </summary>
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _cacheTtl;

    /// <summary>
    /// SemaphoreSlim rather than lock because the refresh awaits HTTP while it is held; one permit
    /// means only one refresh runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _bootstrapGate = new(1, 1);
    private readonly TimeSpan _bootstrapTtl = TimeSpan.FromDays(7);
    /// <summary>
    /// Replaced together with _bootstrapLoadedUtc, and only after a parse that yields at least one
    /// TLD.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _tldToBase;
    private DateTimeOffset _bootstrapLoadedUtc;

    public RdapClient(
        HttpClient http,
        string cacheDirectory,
        Func<DateTimeOffset>? nowUtc = null,
        TimeSpan? timeout = null,
        TimeSpan? cacheTtl = null,
        IServiceLog? log = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _cache = new RdapCacheStore(Path.Combine(cacheDirectory, "rdap-cache.json"));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
        _timeout = timeout ?? TimeSpan.FromSeconds(5);
        _cacheTtl = cacheTtl ?? TimeSpan.FromDays(14);
        _log = log ?? NullServiceLog.Instance;
    }

    public async Task<RdapDomainInfo> LookupAsync(string registrableDomain, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(registrableDomain))
            return RdapDomainInfo.Unavailable("No registrable domain.");

        // Used both as the cache key and in the URL; for example, " Example.COM. " becomes
        // "example.com".
        var domain = registrableDomain.Trim().TrimEnd('.').ToLowerInvariant();

        var cached = _cache.TryGet(domain, _nowUtc(), _cacheTtl);
        if (cached is not null)
            return cached;

        try
        {
            // Either the caller's token or the timeout (5 seconds by default) cancels everything
            // awaited below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_timeout);

            var baseUrl = await ResolveBaseUrlAsync(domain, cts.Token).ConfigureAwait(false);
            // Null when the TLD is not in the bootstrap map or no map could ever be loaded.
            if (baseUrl is null)
                return RdapDomainInfo.Unavailable($"No RDAP endpoint for the TLD of '{domain}'.");

            var requestUri = baseUrl.TrimEnd('/') + "/domain/" + Uri.EscapeDataString(domain);
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/rdap+json"));

            // Headers-only completion lets the status be checked before the body is read, and the
            // body is then streamed straight into the parser.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);

            // Non-success responses such as 404 become Unavailable and are not cached.
            if (!response.IsSuccessStatusCode)
                return RdapDomainInfo.Unavailable($"RDAP HTTP {(int)response.StatusCode}.");

            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            var parsed = ParseDomain(stream);

            // Only Ok answers are cached; Degraded ones (no registration date, or unparsable JSON)
            // are retried on the next lookup.
            if (parsed.Status == RdapLookupStatus.Ok)
                _cache.Put(domain, parsed, _nowUtc());

            return parsed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return RdapDomainInfo.Unavailable("Cancelled.");
        }
        catch (OperationCanceledException)
        {
            return RdapDomainInfo.Unavailable("RDAP request timed out.");
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the caller gets a generic reason.
            _log.Warn($"[RDAP] Lookup failed for '{domain}': {ex.Message}");
            return RdapDomainInfo.Unavailable("RDAP request failed.");
        }
    }

    private async Task<string?> ResolveBaseUrlAsync(string domain, CancellationToken cancellationToken)
    {
        // Takes the text after the last dot, so "example.co.uk" looks up "uk"; a single-label
        // input is used whole.
        var tld = domain.Contains('.') ? domain[(domain.LastIndexOf('.') + 1)..] : domain;
        if (string.IsNullOrEmpty(tld))
            return null;

        var bootstrap = await GetBootstrapAsync(cancellationToken).ConfigureAwait(false);
        return bootstrap is not null && bootstrap.TryGetValue(tld, out var baseUrl) ? baseUrl : null;
    }

    private async Task<IReadOnlyDictionary<string, string>?> GetBootstrapAsync(CancellationToken cancellationToken)
    {
        // Fast path that skips the semaphore while the map is loaded and younger than seven days.
        if (_tldToBase is not null && _nowUtc() - _bootstrapLoadedUtc < _bootstrapTtl)
            return _tldToBase;

        // Waiting honours cancellation. If it is cancelled, the exception is thrown before the
        // try, so Release is correctly not called, and LookupAsync reports a timeout or a
        // cancellation.
        await _bootstrapGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after acquiring, so lookups that queued behind a refresh reuse its
            // result instead of fetching again.
            if (_tldToBase is not null && _nowUtc() - _bootstrapLoadedUtc < _bootstrapTtl)
                return _tldToBase;

            using var response = await _http.GetAsync(BootstrapUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return _tldToBase; // Keep any prior (possibly expired) map rather than failing hard.

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var parsed = ParseBootstrap(stream);
            // An empty parse keeps the old map and does not advance the load time, so the next
            // lookup tries the fetch again.
            if (parsed.Count > 0)
            {
                _tldToBase = parsed;
                _bootstrapLoadedUtc = _nowUtc();
            }

            return _tldToBase;
        }
        catch
        {
            // Any failure here, including a timeout, returns the prior map. With no earlier map,
            // LookupAsync then reports a missing endpoint.
            return _tldToBase;
        }
        finally
        {
            _bootstrapGate.Release();
        }
    }

    /// <summary>
    /// IANA DNS bootstrap: `{"services": [ [ ["com","net"], ["https://rdap.verisign.com/com/v1/", ...] ], ... ]}`.
    /// First HTTPS base wins; fall back to the first base of any scheme.
    /// </summary>
    private static Dictionary<string, string> ParseBootstrap(Stream stream)
    {
        // Case-insensitive so the TLD lookup matches regardless of the case used in the bootstrap
        // file.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var document = JsonDocument.Parse(stream);
            if (!document.RootElement.TryGetProperty("services", out var services)
                || services.ValueKind != JsonValueKind.Array)
            {
                return map;
            }

            foreach (var service in services.EnumerateArray())
            {
                // Each service must be a [tlds, bases] pair; anything shaped otherwise is skipped.
                if (service.ValueKind != JsonValueKind.Array || service.GetArrayLength() < 2)
                    continue;

                var tlds = service[0];
                var bases = service[1];
                if (tlds.ValueKind != JsonValueKind.Array || bases.ValueKind != JsonValueKind.Array
                                                          || bases.GetArrayLength() == 0)
                {
                    continue;
                }

                string? chosen = null;
                foreach (var baseElement in bases.EnumerateArray())
                {
                    // GetString throws on a non-string element; the outer catch then keeps the
                    // TLDs mapped so far.
                    var value = baseElement.GetString();
                    if (string.IsNullOrEmpty(value))
                        continue;
                    if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        chosen = value;
                        break;
                    }
                    chosen ??= value;
                }

                if (chosen is null)
                    continue;

                foreach (var tld in tlds.EnumerateArray())
                {
                    var name = tld.GetString();
                    if (!string.IsNullOrEmpty(name))
                        map[name] = chosen;
                }
            }
        }
        catch
        {
            // Malformed bootstrap: return whatever parsed so far.
        }

        return map;
    }

    private static RdapDomainInfo ParseDomain(Stream stream)
    {
        try
        {
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;

            DateTimeOffset? creation = null;
            if (root.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array)
            {
                // The first parseable registration event wins, and its offset is normalised, so a
                // time at -04:00 is stored four hours later in UTC.
                foreach (var evt in events.EnumerateArray())
                {
                    if (evt.TryGetProperty("eventAction", out var action)
                        && string.Equals(action.GetString(), "registration", StringComparison.OrdinalIgnoreCase)
                        && evt.TryGetProperty("eventDate", out var dateElement)
                        && DateTimeOffset.TryParse(dateElement.GetString(), out var parsedDate))
                    {
                        creation = parsedDate.ToUniversalTime();
                        break;
                    }
                }
            }

            var statuses = new List<string>();
            if (root.TryGetProperty("status", out var statusArray) && statusArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in statusArray.EnumerateArray())
                {
                    var value = s.GetString();
                    if (!string.IsNullOrEmpty(value))
                        statuses.Add(value);
                }
            }

            string? registrar = null;
            if (root.TryGetProperty("entities", out var entities) && entities.ValueKind == JsonValueKind.Array)
            {
                foreach (var entity in entities.EnumerateArray())
                {
                    // Entities without a roles array are skipped. The first entity with the
                    // registrar role ends the search even if it has no handle, leaving the
                    // registrar null.
                    if (!entity.TryGetProperty("roles", out var roles) || roles.ValueKind != JsonValueKind.Array)
                        continue;

                    var isRegistrar = roles.EnumerateArray().Any(r =>
                        string.Equals(r.GetString(), "registrar", StringComparison.OrdinalIgnoreCase));
                    if (!isRegistrar)
                        continue;

                    registrar = entity.TryGetProperty("handle", out var handle) ? handle.GetString() : null;
                    break;
                }
            }

            // The registration date is the only required field; statuses and registrar may be
            // empty or null in an Ok result.
            return creation is null
                ? RdapDomainInfo.Degraded("RDAP response had no registration date.")
                : new RdapDomainInfo(RdapLookupStatus.Ok, creation, registrar, statuses, null);
        }
        catch
        {
            // Covers invalid JSON as well as non-string values where strings are expected, since
            // GetString throws on those.
            return RdapDomainInfo.Degraded("Could not parse the RDAP response.");
        }
    }
}
