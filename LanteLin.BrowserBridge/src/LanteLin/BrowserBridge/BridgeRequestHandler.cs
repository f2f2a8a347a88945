using System.Text.Json;
using System.Text.Json.Serialization;
using LanteLin.Contracts;
using LanteLin.Ipc.Client;

namespace LanteLin.BrowserBridge;

/// <summary>The browser-extension → app request (mirrors the extension's RequestMessage).</summary>
public sealed record BridgeRequest(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("riskLevel")] string? RiskLevel = null);

/// <summary>The app → browser-extension response (mirrors the extension's ResponseMessage).</summary>
public sealed record BridgeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("riskLevel")] string? RiskLevel,
    [property: JsonPropertyName("recommendation")] string? Recommendation,
    [property: JsonPropertyName("reasons")] IReadOnlyList<string>? Reasons,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("recommendedAction")] string? RecommendedAction = null)
{
    /// <summary>
    /// Only each finding's Description is sent to the extension; a.Findings must be non-null or
    /// this throws.
    /// </summary>
    public static BridgeResponse FromAssessment(UrlAssessmentDto a) => new(
        Ok: true,
        Url: a.Url,
        RiskLevel: a.RiskLevel,
        Recommendation: a.Recommendation,
        Reasons: a.Findings.Select(f => f.Description).ToArray(),
        Error: null,
        RecommendedAction: a.RecommendedAction);

    /// <summary>
    /// The error reply carries no url or risk data, so the extension has only Error to explain what
    /// went wrong.
    /// </summary>
    public static BridgeResponse FromError(string message) => new(false, null, null, null, null, message);

    public static BridgeResponse Acknowledged() => new(true, null, null, null, null, null);
}

/// <summary>
/// Request handler: parse a framed JSON payload, validate it, call the app's URL-assessment pipe, and map the
/// result/exception to a <see cref="BridgeResponse"/>. The pipe client is injected (no socket is created here).
/// </summary>
public sealed class BridgeRequestHandler
{
    /// <summary>
    /// The Web defaults make property names case-insensitive when reading and camelCase when
    /// writing; the JsonPropertyName attributes fix the names sent out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IWebProtectionClient _client;

    public BridgeRequestHandler(IWebProtectionClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<BridgeResponse> HandleAsync(string rawJson, CancellationToken cancellationToken)
    {
        BridgeRequest? request;
        try
        {
            // A JSON null payload deserializes to null instead of throwing and is handled by the
            // check below. Any exception here, including one for an empty string, becomes
            // "Malformed request."
            request = JsonSerializer.Deserialize<BridgeRequest>(rawJson, Json);
        }
        catch
        {
            return BridgeResponse.FromError("Malformed request.");
        }

        if (request is null || string.IsNullOrWhiteSpace(request.Type))
        {
            return BridgeResponse.FromError("Unsupported request type.");
        }

        // Type matching ignores case, so "RecordOverride" and "recordoverride" both reach this
        // branch.
        if (string.Equals(request.Type, "recordOverride", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(request.Url))
            {
                return BridgeResponse.FromError("Missing url.");
            }

            try
            {
                // A missing riskLevel is reported as "Unknown" instead of being rejected.
                await _client.RecordWebOverrideAsync(request.Url, request.RiskLevel ?? "Unknown", cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort telemetry: never fail the page-proceed path because of it.
            }

            // The reply is an acknowledgement even when recording failed, so a failed record never
            // blocks the user from going to the page.
            return BridgeResponse.Acknowledged();
        }

        if (!string.Equals(request.Type, "checkUrl", StringComparison.OrdinalIgnoreCase))
        {
            return BridgeResponse.FromError("Unsupported request type.");
        }

        if (string.IsNullOrWhiteSpace(request.Url))
        {
            return BridgeResponse.FromError("Missing url.");
        }

        // Liveness heartbeat: tells the app the extension is installed (best-effort — a failed ping must not block
        // the actual check).
        try
        {
            // The heartbeat runs before every check and shares its cancellation token; when it
            // fails, the check still goes ahead.
            await _client.ExtensionHeartbeatAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort: telemetry never breaks the protection path.
        }

        try
        {
            var result = await _client.CheckUrlAsync(request.Url, cancellationToken).ConfigureAwait(false);
            return BridgeResponse.FromAssessment(result.Assessment);
        }
        catch (ServiceUnavailableException)
        {
            // This case gets its own readable message because it is the expected failure when the
            // app is not running.
            return BridgeResponse.FromError("The LanteLin service is not running, so the page could not be verified.");
        }
        catch (Exception ex)
        {
            // Any other exception's message is passed through to the extension unchanged.
            return BridgeResponse.FromError("URL check failed: " + ex.Message);
        }
    }

    public static string Serialize(BridgeResponse response) => JsonSerializer.Serialize(response, Json);
}
