/*
 * Answers dark-web status queries and on-demand breach checks. Both methods read the registry's
 * active provider afresh on each call, so a provider registered or cleared later is seen by the
 * next request. A check runs in a fixed order: validate the email, build the consent and a request
 * keyed by the email's correlation handle, pass both to the detector, then turn the returned
 * status into an error text and the evidence into exposure rows.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// The <see cref="IDarkWebCommandHandler"/>: status and the on-demand, consent-gated breach check.
/// The email goes only to the provider; evidence and findings carry a local correlation handle.
/// Off by default, and with no provider registered every check reports Offline.
/// </summary>
public sealed class DarkWebMonitoringService : IDarkWebCommandHandler
{
    /// <summary>
    /// Sent back with every status response, whatever the enabled or provider state.
    /// </summary>
    public const string Disclaimer =
        "Dark web monitoring is advisory breach lookup only — consent-gated, vendor-neutral, default OFF. A match means "
        + "credentials may be exposed; it is not a malware or system-compromise finding. Shipping is gated on the "
        + "provider license and privacy/legal reviews.";

    private readonly BreachDetector _detector;
    private readonly BreachProviderRegistry _registry;
    private readonly BreachIntelligenceOptions _options;

    public DarkWebMonitoringService(BreachDetector detector, BreachProviderRegistry registry, BreachIntelligenceOptions options)
    {
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public Task<GetDarkWebStatusResponse> GetStatusAsync(GetDarkWebStatusRequest request, CancellationToken cancellationToken)
    {
        var provider = _registry.Active;
        // False both when nothing is registered and when a provider has an unusable endpoint; the
        // summary below tells these two cases apart.
        bool providerConfigured = provider is not null && provider.IsConfigured;
        // Same precedence as cloud protection: Off, then no provider, then Ready or Offline.
        string summary = !_options.Enabled
            ? "OFF — breach monitoring is opt-in and disabled by default."
            : provider is null
                ? "ON, but no breach provider is configured — no breach evidence."
                : providerConfigured
                    ? $"READY — provider '{provider.Name}' active (advisory, consent-gated)."
                    : "ON, but the configured provider is not usable — no breach evidence right now.";

        // Nothing here awaits, so the response is wrapped in a completed task; with no provider
        // the name reads "(none)" and the capabilities read "None".
        return Task.FromResult(new GetDarkWebStatusResponse(new DarkWebStatusDto(
            Enabled: _options.Enabled,
            ProviderConfigured: providerConfigured,
            ProviderName: provider?.Name ?? "(none)",
            Capabilities: provider?.Capabilities.ToString() ?? "None",
            Summary: summary,
            Disclaimer: Disclaimer)));
    }

    public async Task<CheckBreachResponse> CheckBreachAsync(CheckBreachRequest request, CancellationToken cancellationToken)
    {
        // An implausible email is rejected before anything else, so it never reaches a provider.
        if (request is null || !DarkWebPrivacy.IsPlausibleEmail(request.Email))
            return new CheckBreachResponse(false, "A valid email address is required.", "Rejected", Array.Empty<BreachExposureDto>());

        // The caller's ConsentGranted flag alone picks which consent is passed on; whether a
        // lookup then happens is left to the detector, and a NotConsented status is mapped to an
        // error below.
        var consent = request.ConsentGranted ? BreachConsent.Grant("Account breach checks") : BreachConsent.Denied;
        var breachRequest = new BreachRequest(request.Email, DarkWebPrivacy.CorrelationHandleFor(request.Email));
        var outcome = await _detector.EnrichAsync(new[] { breachRequest }, consent, cancellationToken).ConfigureAwait(false);

        // Found and NoMatches are not failures, so they fall through to an empty error.
        string error = outcome.Status switch
        {
            BreachLookupStatus.NotConsented => "Consent is required before a breach lookup is made.",
            BreachLookupStatus.Offline => "No breach provider is available — breach monitoring is off or not configured.",
            BreachLookupStatus.Error => "The breach lookup failed or timed out.",
            _ => string.Empty
        };
        // Each evidence row becomes one exposure: the date as yyyy-MM-dd or "unknown", the data
        // classes joined with ", ", and a severity assessed from those data classes.
        var exposures = outcome.Evidence
            .Select(e => new BreachExposureDto(
                BreachName: e.BreachName,
                BreachDate: e.BreachDateUtc?.ToString("yyyy-MM-dd") ?? "unknown",
                DataClasses: string.Join(", ", e.DataClasses),
                Severity: BreachRiskAssessor.Assess(e.DataClasses).ToString()))
            .ToList();
        // Only a completed lookup counts as accepted; the status string is the enum name, unlike
        // the "Rejected" used for an invalid email.
        bool accepted = outcome.Status is BreachLookupStatus.Found or BreachLookupStatus.NoMatches;
        return new CheckBreachResponse(accepted, error, outcome.Status.ToString(), exposures);
    }
}
