namespace LanteLin.Core.WebProtection.Rdap;

/// <summary>
/// Opt-in domain-age signal: a registrable domain created only days ago is a strong phishing
/// indicator. Only the registrable domain is looked up; IP literals and invalid URLs are skipped.
/// </summary>
public sealed class RdapUrlProvider : IUrlAssessmentProvider
{
    public const string NewDomainCode = "newly-registered-domain";
    public const string YoungDomainCode = "young-domain";

    private readonly IRdapClient _client;
    private readonly IPublicSuffixList _suffixList;
    private readonly Func<DateTimeOffset> _nowUtc;

    public RdapUrlProvider(IRdapClient client, IPublicSuffixList suffixList, Func<DateTimeOffset>? nowUtc = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _suffixList = suffixList ?? throw new ArgumentNullException(nameof(suffixList));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public string Name => "rdap";

    public async Task<UrlProviderResult> EvaluateAsync(ParsedUrl url, CancellationToken cancellationToken)
    {
        if (!url.IsValid || url.IsIpLiteral)
        {
            // There is nothing to look up, so the result is Available with no findings rather than
            // a failure.
            return new UrlProviderResult(Name, UrlProviderStatus.Available, Array.Empty<UrlFinding>());
        }

        // Only the registrable domain is queried, so "a.b.example.co.uk" is looked up as
        // "example.co.uk".
        string? registrable = _suffixList.Lookup(url.Host).RegistrableDomain;
        if (string.IsNullOrEmpty(registrable))
        {
            return new UrlProviderResult(Name, UrlProviderStatus.Available, Array.Empty<UrlFinding>());
        }

        RdapDomainInfo info = await _client.LookupAsync(registrable, cancellationToken).ConfigureAwait(false);
        UrlProviderStatus status = info.Status switch
        {
            RdapLookupStatus.Ok => UrlProviderStatus.Available,
            RdapLookupStatus.Degraded => UrlProviderStatus.Degraded,
            _ => UrlProviderStatus.Unavailable,
        };
        // Without a creation date there is no age signal, but the status of the lookup is still
        // reported.
        if (info.CreationDateUtc is not { } created)
        {
            return new UrlProviderResult(Name, status, Array.Empty<UrlFinding>());
        }

        // Example: a domain created 12.7 days ago reads "12 day(s)" and weighs 35; at 90 days it
        // weighs 15; from 180 days on it adds nothing. A future date gives a negative age, which
        // counts as new and is shown as 0 days.
        double ageDays = (_nowUtc() - created).TotalDays;
        List<UrlFinding> findings = new();
        if (ageDays < 30)
        {
            findings.Add(new UrlFinding(NewDomainCode, $"'{registrable}' was registered {Math.Max(0, (int)ageDays)} day(s) ago.", 35));
        }
        else if (ageDays < 180)
        {
            findings.Add(new UrlFinding(YoungDomainCode, $"'{registrable}' was registered less than six months ago.", 15));
        }
        return new UrlProviderResult(Name, status, findings);
    }
}
