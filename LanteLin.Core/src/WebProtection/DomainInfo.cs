namespace LanteLin.Core.WebProtection;

/// <summary>
/// A hostname split per the Public Suffix List: the part users actually control.
/// For `evil.co.uk` the public suffix is `co.uk`, the registrable
/// domain is `evil.co.uk`, the owner label is `evil`, and there are no subdomains.
/// </summary>
public sealed record DomainInfo(
    string PublicSuffix,
    string RegistrableDomain,
    string OwnerLabel,
    IReadOnlyList<string> Subdomains)
{
    /// <summary>
    /// Returned for hosts with no labels, such as empty or all-dot input; only Subdomains is
    /// non-null.
    /// </summary>
    public static readonly DomainInfo None = new(null, null, null, Array.Empty<string>());
}
