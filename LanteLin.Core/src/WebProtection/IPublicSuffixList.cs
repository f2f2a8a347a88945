namespace LanteLin.Core.WebProtection;

/// <summary>Splits a host into public suffix, registrable domain, owner label and subdomains.</summary>
public interface IPublicSuffixList
{
    DomainInfo Lookup(string host);
}
