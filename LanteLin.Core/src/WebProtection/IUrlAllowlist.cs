namespace LanteLin.Core.WebProtection;

/// <summary>Domains the user trusts; a listed domain also covers its subdomains.</summary>
public interface IUrlAllowlist
{
    IReadOnlyList<string> List();

    /// <summary>Adds the domain and returns its normalised form, or null when it is not a usable domain.</summary>
    string? Add(string domain);

    bool Remove(string domain);

    bool IsAllowed(string host);
}
