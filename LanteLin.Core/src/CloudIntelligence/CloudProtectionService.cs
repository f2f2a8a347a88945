using LanteLin.Contracts;

namespace LanteLin.Core.CloudIntelligence;

/// <summary>
/// Real <see cref="ICloudProtectionCommandHandler"/>: status, on-demand hash check, and the
/// consent-gated <c>SetCloudProtection</c> path.
///
/// Safety contract: consent is captured via <c>Enabled &amp;&amp; ConsentGranted</c>; hash-only; advisory only.
/// A provider is registered only when a provider factory was supplied and returns one; otherwise an
/// enabled+consented request registers nothing and stays NotConfigured (no fake Clean).
/// </summary>
public sealed class CloudProtectionService : ICloudProtectionCommandHandler
{
    public const string Disclaimer =
        "Cloud Protection is advisory hash-reputation enrichment only — hash-only egress (SHA-256), no file content or "
        + "PII, offline-capable, default OFF. It enriches local detection and never blocks, quarantines, or acts on its "
        + "own. Unknown is not Clean — it means no cloud evidence is available. Shipping is gated on the commercial-"
        + "license and privacy/legal reviews.";

    private readonly CloudReputationService _service;
    private readonly CloudReputationDetector _detector;
    private readonly CloudReputationCache _cache;
    private readonly ICloudProviderRegistry _registry;
    private readonly CloudReputationOptions _options;
    private readonly Func<SetCloudProtectionRequest, ICloudReputationProvider?>? _providerFactory;
    private readonly Func<SetCloudProtectionRequest, CancellationToken, Task>? _persistAsync;

    // Master consent (in-memory). Initialized from the options so a service constructed with an enabled
    // configuration reports consent immediately.
    private volatile bool _consentGranted;

    public CloudProtectionService(
        CloudReputationService service,
        CloudReputationDetector detector,
        CloudReputationCache cache,
        ICloudProviderRegistry registry,
        CloudReputationOptions options,
        Func<SetCloudProtectionRequest, ICloudReputationProvider?>? providerFactory = null,
        Func<SetCloudProtectionRequest, CancellationToken, Task>? persistAsync = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _providerFactory = providerFactory;
        _persistAsync = persistAsync;
        // Consent starts equal to the configured Enabled flag, so a service built from an enabled
        // configuration reports consent before any SetCloudProtection call.
        _consentGranted = options.Enabled;
    }

    public Task<GetCloudProtectionStatusResponse> GetStatusAsync(
        GetCloudProtectionStatusRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(new GetCloudProtectionStatusResponse(BuildStatus()));
    }

    private CloudProtectionStatusDto BuildStatus()
    {
        var provider = _registry.Active;
        bool providerConfigured = provider is not null && provider.IsConfigured;
        string providerName = provider?.Name ?? "(none)";
        string capabilities = provider?.Capabilities.ToString() ?? "None";

        // State precedence is Off, then NotConfigured (no provider), then Ready or Offline
        // depending on the provider's IsConfigured.
        string state = !_options.Enabled
            ? "Off"
            : provider is null
                ? "NotConfigured"
                : providerConfigured ? "Ready" : "Offline";

        string message = state switch
        {
            "Off" => "OFF — cloud reputation is opt-in and disabled until you grant consent.",
            "NotConfigured" => "ON (consented), but no cloud endpoint is configured — so there is "
                + "simply no cloud evidence.",
            "Offline" => "ON (consented), but the configured endpoint is not usable — no cloud "
                + "evidence right now.",
            _ => $"READY — provider '{providerName}' active (advisory, hash-only). Unknown is not Clean."
        };

        return new CloudProtectionStatusDto(
            Enabled: _options.Enabled,
            ProviderConfigured: providerConfigured,
            ProviderName: providerName,
            Capabilities: capabilities,
            CachedEntries: _cache.Count,
            Summary: message,
            Disclaimer: Disclaimer,
            State: state,
            ConsentGranted: _consentGranted);
    }

    /// <summary>
    /// The consent-gated path. Cloud is turned on only when the request is enabled AND consented; consent is
    /// recorded regardless. When enabled: build/register the provider via the factory (null → stay NotConfigured)
    /// and turn cloud on. When disabled: clear the registry and turn cloud off (revocation). Persistence is done
    /// through the optional injected <see cref="_persistAsync"/> delegate.
    /// </summary>
    public async Task<SetCloudProtectionResponse> SetCloudProtectionAsync(
        SetCloudProtectionRequest request, CancellationToken cancellationToken)
    {
        // A null request changes nothing and still returns the current status so the caller can
        // render it.
        if (request is null)
            return new SetCloudProtectionResponse(false, "A request is required.", BuildStatus());

        // Egress needs both flags; Enabled with ConsentGranted false falls into the disable
        // branch.
        bool egress = request.Enabled && request.ConsentGranted;
        // Consent is recorded before either branch, so a revoked consent is visible even if
        // persistence later throws.
        _consentGranted = request.ConsentGranted;

        if (egress)
        {
            var provider = _providerFactory?.Invoke(request);
            if (provider is not null)
                _registry.Register(provider);
            else
                _registry.Clear(); // enabled+consented but no provider available → no eligible provider
            _options.Enabled = true;
        }
        else
        {
            _registry.Clear(); // revocation/disable always severs egress
            _options.Enabled = false;
        }

        // Persistence runs after the in-memory state changes; if it throws, the new state stays
        // applied but no response is returned.
        if (_persistAsync is not null)
            await _persistAsync(request, cancellationToken).ConfigureAwait(false);

        return new SetCloudProtectionResponse(true, Error: null, BuildStatus());
    }

    /// <summary>
    /// On-demand one-hash check through the same pipeline. Hash-only: the request carries nothing else.
    /// An invalid hash is rejected without any egress.
    /// </summary>
    public async Task<CheckHashReputationResponse> CheckHashAsync(
        CheckHashReputationRequest request, CancellationToken cancellationToken)
    {
        // Validation happens before any lookup, so a malformed hash never reaches the detector or
        // the provider.
        if (request is null || !CloudEgress.IsValidSha256(request.Sha256))
            return new CheckHashReputationResponse(false, "A valid SHA-256 (64 hex characters) is required.", null);

        CloudReputationRequest req;
        try
        {
            req = new CloudReputationRequest(request.Sha256);
        }
        catch (ArgumentException ex)
        {
            return new CheckHashReputationResponse(false, ex.Message, null);
        }

        var results = await _detector.EnrichAsync(new[] { req }, cancellationToken).ConfigureAwait(false);
        // An empty result is reported as Unknown, never as Clean.
        var rep = results.Count > 0
            ? results[0]
            : CloudReputation.UnknownFor(req.Sha256, DateTimeOffset.UtcNow);

        return new CheckHashReputationResponse(true, Error: null, ToDto(rep));
    }

    /// <summary>
    /// Enums are sent as strings; CacheAgeSeconds is null when the verdict did not come from the
    /// cache.
    /// </summary>
    public static CloudReputationDto ToDto(CloudReputation rep)
    {
        return new CloudReputationDto(
            Sha256: rep.Sha256,
            Verdict: rep.Verdict.ToString(),
            Confidence: rep.Confidence.ToString(),
            ProviderName: rep.ProviderName,
            FromCache: rep.FromCache,
            CacheAgeSeconds: rep.CacheAge?.TotalSeconds,
            ProvidesEvidence: rep.ProvidesEvidence);
    }
}
