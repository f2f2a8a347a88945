namespace LanteLin.Core.WebProtection;

/// <summary>
/// Local, offline checks on the shape of a URL: IP-literal hosts, punycode or non-ASCII hosts
/// (look-alike domains), credentials before the host, unusual ports, plain HTTP, deep subdomain
/// chains and account-bait words. Each check adds a weighted finding; it never touches the network.
/// </summary>
public sealed class HeuristicUrlProvider : IUrlAssessmentProvider
{
    public const string InvalidCode = "invalid-url";
    public const string IpLiteralCode = "ip-literal-host";
    public const string PunycodeCode = "punycode-host";
    public const string NonAsciiCode = "non-ascii-host";
    public const string UserInfoCode = "credentials-in-url";
    public const string PortCode = "non-standard-port";
    public const string PlainHttpCode = "plain-http";
    public const string DeepSubdomainCode = "deep-subdomains";
    public const string BaitWordCode = "account-bait-words";

    private static readonly string[] BaitWords =
    {
        "login", "signin", "verify", "account", "secure", "update", "password", "banking", "wallet", "confirm",
    };

    public string Name => "heuristic";

    public Task<UrlProviderResult> EvaluateAsync(ParsedUrl url, CancellationToken cancellationToken)
    {
        List<UrlFinding> findings = new();
        if (!url.IsValid)
        {
            findings.Add(new UrlFinding(InvalidCode, "The address is not a valid absolute URL.", 10));
            return Task.FromResult(new UrlProviderResult(Name, UrlProviderStatus.Available, findings));
        }

        if (url.IsIpLiteral)
        {
            findings.Add(new UrlFinding(IpLiteralCode, "The link points at a raw IP address instead of a domain name.", 35));
        }
        if (url.IsPunycode)
        {
            findings.Add(new UrlFinding(PunycodeCode, "The domain is punycode-encoded, a common look-alike (homograph) trick.", 30));
        }
        else if (url.HasNonAsciiHost)
        {
            findings.Add(new UrlFinding(NonAsciiCode, "The domain contains non-ASCII characters that can imitate another site.", 30));
        }
        if (url.UserInfo is not null)
        {
            findings.Add(new UrlFinding(UserInfoCode, "The link hides text before an '@', so the real site differs from what is shown.", 40));
        }
        if (!url.IsDefaultPort)
        {
            findings.Add(new UrlFinding(PortCode, $"The link uses the unusual port {url.Port}.", 15));
        }
        if (string.Equals(url.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new UrlFinding(PlainHttpCode, "The page is not encrypted (plain HTTP).", 10));
        }
        if (!url.IsIpLiteral && url.Labels.Count >= 5)
        {
            findings.Add(new UrlFinding(DeepSubdomainCode, "The host has an unusually long chain of subdomains.", 15));
        }

        string text = (url.Host + url.Path + url.Query).ToLowerInvariant();
        string[] bait = BaitWords.Where(w => text.Contains(w, StringComparison.Ordinal)).ToArray();
        if (bait.Length > 0)
        {
            findings.Add(new UrlFinding(BaitWordCode, $"The link contains account-bait words ({string.Join(", ", bait)}).", Math.Min(10 * bait.Length, 20)));
        }

        return Task.FromResult(new UrlProviderResult(Name, UrlProviderStatus.Available, findings));
    }
}
