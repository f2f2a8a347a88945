namespace LanteLin.Contracts;

/// <summary>
/// Status snapshot of the (optional) dark-web intelligence module.
/// Reports whether a provider is wired up.
/// </summary>
public sealed record DarkWebStatusDto(
    bool Enabled,
    bool ProviderConfigured,
    string ProviderName,
    string Capabilities,
    string Summary,
    string Disclaimer);

/// <summary>Request to query dark-web intelligence status.</summary>
public sealed record GetDarkWebStatusRequest;

/// <summary>Response describing the dark-web module status.</summary>
public sealed record GetDarkWebStatusResponse(DarkWebStatusDto Status);
