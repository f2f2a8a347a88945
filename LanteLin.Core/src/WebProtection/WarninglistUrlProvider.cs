/*
 * Scores one parsed URL against a warninglist set. Its registrable domain, taken from the public
 * suffix list, is checked against the known-good set, and its full host is checked against the
 * dynamic-DNS set. Each match adds a weighted finding, and the set's status is passed through on
 * every result.
 */
namespace LanteLin.Core.WebProtection;

/// <summary>
/// Supplies the fixed knowledge sets used for URL reputation: curated dynamic-DNS /
/// dual-use hosting providers (risk signal) and widely known legitimate domains
/// (trust reputation to reduce false positives). Backed by data derived from MISP
/// warninglists.
/// </summary>
public sealed class WarninglistUrlProvider : IUrlAssessmentProvider
{
    public string Name
    {
        get
        {
            return "warninglist";
        }
    }

    public const string KnownGoodCode = "known-good-domain";
    public const string DynamicDnsCode = "dynamic-dns-host";

    /// <summary>
    /// Known-good carries a negative weight and dynamic DNS a positive one; a host can match both
    /// lists and receive both findings.
    /// </summary>
    private const int KnownGoodWeight = -40;
    private const int DynamicDnsWeight = 20;

    private readonly IPublicSuffixList _suffixList;
    private readonly WarninglistSet _set;

    public WarninglistUrlProvider(IPublicSuffixList? suffixList = null, WarninglistSet? set = null)
    {
        // Null arguments fall back to the shared bundled instances.
        _suffixList = suffixList ?? PublicSuffixList.Bundled;
        _set = set ?? WarninglistSet.Bundled;
    }

    public Task<UrlProviderResult> EvaluateAsync(ParsedUrl url, CancellationToken cancellationToken)
    {
        // With no data loaded at all, nothing is checked.
        if (_set.Status == UrlProviderStatus.Unavailable)
        {
            return Task.FromResult(new UrlProviderResult(Name, UrlProviderStatus.Unavailable, []));
        }

        // Invalid URLs and IP literals have no domain to match, so they get no findings but still
        // carry the set's status.
        if (!url.IsValid || url.IsIpLiteral)
        {
            return Task.FromResult(new UrlProviderResult(Name, _set.Status, []));
        }

        List<UrlFinding> findings = new();
        // Lowercased because both sets store lowercase entries and compare them ordinally.
        string host = url.Host.ToLowerInvariant();
        var suffix = _suffixList.Lookup(host);
        string registrable = suffix.RegistrableDomain;

        if (_set.IsKnownGood(registrable))
        {
            findings.Add(new UrlFinding(
                KnownGoodCode,
                $"'{registrable}' is a widely-recognised legitimate domain (reduces false positives).",
                KnownGoodWeight));
        }

        if (_set.IsDynamicDns(host))
        {
            findings.Add(new UrlFinding(
                DynamicDnsCode,
                "The host is on a dynamic-DNS provider, which is frequently abused for phishing.",
                DynamicDnsWeight));
        }

        return Task.FromResult(new UrlProviderResult(Name, _set.Status, findings));
    }
}
