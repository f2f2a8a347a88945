using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteLin.Contracts;

namespace LanteLin.Core.CloudIntelligence;

/// <summary>
/// A hash-reputation server over HTTP. A batch is POSTed to the endpoint as a JSON array of SHA-256
/// hashes and nothing else; the answer is <c>[{"sha256","verdict","confidence"}]</c> with one entry per
/// hash the server knows, so hashes it leaves out stay Unknown. The API key, when given, goes in the
/// named header.
/// </summary>
public sealed class HttpCloudReputationProvider : ICloudReputationProvider
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;
    private readonly Uri? _endpoint;
    private readonly string? _apiKeyHeaderName;
    private readonly string? _apiKey;

    public HttpCloudReputationProvider(HttpClient http, string endpoint, string? apiKeyHeaderName = null, string? apiKey = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // An endpoint that is not an absolute http(s) address leaves the provider unconfigured, which
        // the status reports as Offline.
        if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            _endpoint = uri;
        _apiKeyHeaderName = apiKeyHeaderName;
        _apiKey = apiKey;
    }

    public string Name => _endpoint?.Authority ?? "(unusable endpoint)";
    public bool IsConfigured => _endpoint is not null;
    public CloudProviderCapabilities Capabilities => CloudProviderCapabilities.HashReputation;

    public async Task<IReadOnlyList<CloudReputation>> LookupAsync(IReadOnlyList<CloudReputationRequest> requests, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = JsonContent.Create(requests.Select(r => r.Sha256).ToList()),
        };
        if (!string.IsNullOrWhiteSpace(_apiKeyHeaderName) && !string.IsNullOrEmpty(_apiKey))
            message.Headers.TryAddWithoutValidation(_apiKeyHeaderName, _apiKey);
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var known = await response.Content.ReadFromJsonAsync<List<KnownHash>>(Json, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        return known?.Select(k => new CloudReputation(k.Sha256, k.Verdict, k.Confidence, Name, now, null)).ToList()
               ?? new List<CloudReputation>();
    }

    private sealed record KnownHash(string Sha256, CloudReputationVerdict Verdict, DetectionConfidence Confidence);
}
