using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// A k-anonymized breach server over HTTP. For each account only the first <see cref="PrefixLength"/>
/// hex digits of the SHA-256 of the normalised (trimmed, lower-cased) email are sent, as
/// <c>GET {endpoint}/{prefix}</c>; the server answers <c>[{"suffix","breaches":[{"name","date","dataClasses"}]}]</c>
/// for every address it holds under that prefix, and the match on the rest of the hash is made here,
/// so neither the email nor its full hash leaves the machine.
/// </summary>
public sealed class HttpBreachProvider : IBreachProvider
{
    public const int PrefixLength = 5;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri? _endpoint;

    public HttpBreachProvider(HttpClient http, string endpoint)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // As for cloud reputation, an endpoint that is not an absolute http(s) address leaves the
        // provider unconfigured.
        if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            _endpoint = uri;
    }

    public string Name => _endpoint?.Authority ?? "(unusable endpoint)";
    public bool IsConfigured => _endpoint is not null;
    public BreachProviderCapabilities Capabilities => BreachProviderCapabilities.EmailLookup;

    public async Task<IReadOnlyList<BreachLookupResult>> LookupAsync(IReadOnlyList<BreachRequest> requests, CancellationToken cancellationToken)
    {
        var results = new List<BreachLookupResult>();
        foreach (var request in requests)
        {
            var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request.Email.Trim().ToLowerInvariant())));
            var range = new Uri(_endpoint!.AbsoluteUri.TrimEnd('/') + "/" + hash[..PrefixLength]);
            var held = await _http.GetFromJsonAsync<List<HeldAddress>>(range, Json, cancellationToken).ConfigureAwait(false);
            // Accounts the server does not hold under the prefix get no result, which reads as no matches.
            var match = held?.FirstOrDefault(h => string.Equals(h.Suffix, hash[PrefixLength..], StringComparison.OrdinalIgnoreCase));
            if (match?.Breaches is { Count: > 0 } breaches)
                results.Add(new BreachLookupResult(request.CorrelationHandle,
                    breaches.Select(b => new BreachMatch(b.Name, b.Date, b.DataClasses ?? new List<string>())).ToList()));
        }

        return results;
    }

    private sealed record HeldAddress(string Suffix, IReadOnlyList<HeldBreach>? Breaches);

    private sealed record HeldBreach(string Name, DateTimeOffset? Date, IReadOnlyList<string>? DataClasses);
}
