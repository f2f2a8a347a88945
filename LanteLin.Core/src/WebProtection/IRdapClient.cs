namespace LanteLin.Core.WebProtection;

/// <summary>Looks up the registration data of a registrable domain; never throws.</summary>
public interface IRdapClient
{
    Task<RdapDomainInfo> LookupAsync(string registrableDomain, CancellationToken cancellationToken);
}
