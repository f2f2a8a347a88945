namespace LanteLin.Core.WebProtection;

/// <summary>Outcome of one RDAP lookup.</summary>
public enum RdapLookupStatus
{
    Ok,
    Degraded,
    Unavailable,
}

/// <summary>
/// Registration facts for a registrable domain. Only Ok answers carry a creation date; Degraded
/// and Unavailable carry the reason in Detail.
/// </summary>
public sealed record RdapDomainInfo(
    RdapLookupStatus Status,
    DateTimeOffset? CreationDateUtc,
    string? Registrar,
    IReadOnlyList<string> DomainStatuses,
    string? Detail)
{
    public static RdapDomainInfo Unavailable(string detail) =>
        new(RdapLookupStatus.Unavailable, null, null, Array.Empty<string>(), detail);

    public static RdapDomainInfo Degraded(string detail) =>
        new(RdapLookupStatus.Degraded, null, null, Array.Empty<string>(), detail);
}
