using System.Net.Http.Json;
using System.Text.Json;
using LanteLin.Licensing.Contracts;

namespace LanteLin.Cloud.Client;

/// <summary>
/// Online licence activation: posts an <see cref="ActivationRequestV2"/> to <c>{baseAddress}/activate</c> through the
/// gateway pipeline and reads back the <see cref="ActivationResponseV2"/>. Transport failures propagate; an HTTP error
/// status comes back as a refused activation carrying the status as its error code.
/// </summary>
public sealed class LicenseActivationHttpClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpPipeline _pipeline;
    private readonly Uri _activateUri;
    private readonly string? _productId;

    public LicenseActivationHttpClient(HttpPipeline pipeline, Uri baseAddress, string? productId)
    {
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        ArgumentNullException.ThrowIfNull(baseAddress);
        _activateUri = new Uri(baseAddress, "activate");
        _productId = productId;
    }

    public async Task<ActivationResponseV2> ActivateAsync(ActivationRequestV2 request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = new
        {
            schemaVersion = ActivationRequestV2.SchemaVersion,
            productId = _productId,
            licenseKey = request.LicenseKey,
            installationId = request.InstallationId,
            productVersion = request.ProductVersion,
            deviceName = request.DeviceName,
        };

        using var response = await _pipeline.SendAsync(
            "license.activate",
            () => new HttpRequestMessage(HttpMethod.Post, _activateUri) { Content = JsonContent.Create(body, options: Json) },
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return new ActivationResponseV2(false, $"HTTP {(int)response.StatusCode}", null, null);
        }

        return await response.Content.ReadFromJsonAsync<ActivationResponseV2>(Json, cancellationToken).ConfigureAwait(false)
            ?? new ActivationResponseV2(false, "Empty activation response.", null, null);
    }
}
