namespace LanteLin.Core.WebProtection;

/// <summary>
/// Combined risk of a URL. Ordered from lowest to highest, so callers compare with <c>&gt;=</c>;
/// Unknown (nothing could be assessed) sorts below Low.
/// </summary>
public enum UrlRiskLevel
{
    Unknown,
    Low,
    Medium,
    High,
    Critical,
}

/// <summary>What the extension should do with the page; the names travel as strings to the UI.</summary>
public enum UrlBlockAction
{
    Allow,
    Warn,
    Block,
}

/// <summary>Health of one assessment provider or its data.</summary>
public enum UrlProviderStatus
{
    Available,
    Degraded,
    Unavailable,
}

/// <summary>
/// One signal raised by a provider. A positive weight raises the combined risk, a negative one
/// lowers it.
/// </summary>
public sealed record UrlFinding(string Code, string Description, int Weight);
