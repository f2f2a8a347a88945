namespace LanteLin.Core.VulnAssessment.Intelligence;

/// <summary>
/// Reads CVEs for one product from the NVD CVE API 2.0 (by virtual CPE match). The API key, when
/// given, is sent in the <c>apiKey</c> header. Returns the raw JSON pages.
/// </summary>
public sealed class NvdHttpClient
{
    public const string BaseUrl = "https://services.nvd.nist.gov/rest/json/cves/2.0";
    private const int PageSize = 2000;

    private readonly HttpClient _http;
    private readonly string? _apiKey;

    public NvdHttpClient(HttpClient http, string? apiKey = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey;
    }

    /// <summary>Fetches one page of CVEs whose configurations name the vendor and product.</summary>
    public async Task<string> GetCvesAsync(string vendor, string product, int startIndex, CancellationToken cancellationToken)
    {
        var cpe = Uri.EscapeDataString($"cpe:2.3:a:{vendor}:{product}");
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{BaseUrl}?virtualMatchString={cpe}&resultsPerPage={PageSize}&startIndex={startIndex}");
        if (_apiKey is not null) request.Headers.TryAddWithoutValidation("apiKey", _apiKey);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}
