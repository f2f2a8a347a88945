/*
 * Tests URL assessment, the allowlist, the RDAP check and the shipped lists. The constructor
 * builds a service from a heuristic provider and a warninglist provider. That provider uses a
 * three-suffix list with one known-good domain and one dynamic-DNS domain, and the service gets an
 * allowlist and an audit log in a scratch folder, so every test sees the same providers. Provider
 * findings are summed into a risk level and a recommended action, and blocks and allowlist
 * overrides are audited.
 */
using LanteLin.Core.Hosting;
using LanteLin.Core.WebProtection;

namespace LanteLin.Tests.Core.WebProtection;

public sealed class UrlAssessmentTests : IDisposable
{
    private readonly ScratchFolder _dir = new();
    private readonly JsonUrlAllowlist _allowlist;
    private readonly WebProtectionAuditStore _audit;
    private readonly UrlAssessmentService _service;

    public UrlAssessmentTests()
    {
        _allowlist = new JsonUrlAllowlist(Path.Combine(_dir.Path, "allowlist.json"));
        _audit = new WebProtectionAuditStore(Path.Combine(_dir.Path, "audit.log"));
        // Three one-label suffixes make each registrable domain its last two labels; for example,
        // shop.dyndns.net gives dyndns.net.
        IPublicSuffixList suffixes = PublicSuffixList.FromText("com\norg\nnet");
        var providers = new IUrlAssessmentProvider[]
        {
            new HeuristicUrlProvider(),
            new WarninglistUrlProvider(suffixes, WarninglistSet.FromData(new[] { "trusted.org" }, new[] { "dyndns.net" })),
        };
        _service = new UrlAssessmentService(providers, NullServiceLog.Instance, _allowlist, _audit);
    }

    public void Dispose() => _dir.Dispose();

    [Theory]
    [InlineData("https://www.example.org/docs", UrlRiskLevel.Low, UrlBlockAction.Allow)]
    [InlineData("http://example.org/login", UrlRiskLevel.Medium, UrlBlockAction.Warn)]
    [InlineData("http://trusted.org/login", UrlRiskLevel.Low, UrlBlockAction.Allow)]
    [InlineData("https://shop.dyndns.net/", UrlRiskLevel.Medium, UrlBlockAction.Warn)]
    [InlineData("http://paypal.com@192.0.2.7/signin", UrlRiskLevel.Critical, UrlBlockAction.Block)]
    [InlineData("not a url", UrlRiskLevel.Unknown, UrlBlockAction.Allow)]
    public async Task Risk_rules_sum_into_level_and_action(string url, UrlRiskLevel risk, UrlBlockAction action)
    {
        UrlAssessment a = await _service.EvaluateAsync(url, CancellationToken.None);

        Assert.Equal(risk, a.Risk);
        Assert.Equal(action, a.RecommendedAction);
    }

    [Fact]
    public async Task Block_is_audited_and_allowlisted_host_is_allowed_with_override_audit()
    {
        // Combines user info, a subdomain and a non-default port; this is expected to be blocked
        // and audited once.
        await _service.EvaluateAsync("http://user@login.example-pay.com:8443/verify", CancellationToken.None);
        Assert.Equal("Blocked", _audit.Read(10).Single().Action);

        // Add accepts a full URL and stores its host in lower case.
        Assert.Equal("example-pay.com", _allowlist.Add("https://Example-Pay.COM/home"));
        UrlAssessment a = await _service.EvaluateAsync("http://user@login.example-pay.com:8443/verify", CancellationToken.None);

        Assert.Equal(UrlBlockAction.Allow, a.RecommendedAction);
        // Index 0 holds the entry from the second evaluation, where the allowlist turned a block
        // into an override.
        Assert.Equal("AllowlistOverride", _audit.Read(10)[0].Action);
    }

    [Fact]
    public void Allowlist_normalises_covers_subdomains_and_persists()
    {
        Assert.Null(_allowlist.Add("not a domain"));
        // Surrounding spaces, upper case and a trailing dot are removed before the domain is
        // stored.
        Assert.Equal("example.com", _allowlist.Add(" Example.COM. "));

        var reopened = new JsonUrlAllowlist(Path.Combine(_dir.Path, "allowlist.json"));
        Assert.Equal(new[] { "example.com" }, reopened.List());
        Assert.True(reopened.IsAllowed("mail.example.com"));
        // Matching goes by whole labels, so a host that merely ends with the same text is not
        // covered.
        Assert.False(reopened.IsAllowed("badexample.com"));
        Assert.True(reopened.Remove("example.com"));
        Assert.False(reopened.IsAllowed("example.com"));
    }

    [Fact]
    public async Task Rdap_flags_a_newly_registered_domain()
    {
        var now = new DateTimeOffset(2026, 1, 10, 12, 0, 0, TimeSpan.Zero);
        // The clock is injected, so the domain's age is exactly three days.
        var provider = new LanteLin.Core.WebProtection.Rdap.RdapUrlProvider(
            new FixedRdap(now.AddDays(-3)), PublicSuffixList.FromText("com"), () => now);

        UrlProviderResult r = await provider.EvaluateAsync(UrlParser.Parse("https://a.fresh-shop.com/"), CancellationToken.None);

        Assert.Equal(LanteLin.Core.WebProtection.Rdap.RdapUrlProvider.NewDomainCode, Assert.Single(r.Findings).Code);
    }

    [Fact]
    public async Task Shipped_lists_split_multi_label_suffixes_and_flag_dynamic_dns()
    {
        // The providers as the service builds them: the embedded public suffix list and warninglists.
        var provider = new WarninglistUrlProvider();

        // The bundled list holds multi-label suffixes, so co.uk is taken whole and one more label
        // is registrable.
        Assert.Equal("shop.co.uk", PublicSuffixList.Bundled.Lookup("www.shop.co.uk").RegistrableDomain);
        UrlProviderResult dyn = await provider.EvaluateAsync(UrlParser.Parse("https://login.duckdns.org/"), CancellationToken.None);
        Assert.Equal(WarninglistUrlProvider.DynamicDnsCode, Assert.Single(dyn.Findings).Code);
        UrlProviderResult good = await provider.EvaluateAsync(UrlParser.Parse("https://docs.github.com/"), CancellationToken.None);
        Assert.Equal(WarninglistUrlProvider.KnownGoodCode, Assert.Single(good.Findings).Code);
    }

    private sealed class FixedRdap(DateTimeOffset created) : IRdapClient
    {
        /// <summary>
        /// Answers Ok only for the registrable domain, so the provider must query fresh-shop.com
        /// rather than the full host a.fresh-shop.com.
        /// </summary>
        public Task<RdapDomainInfo> LookupAsync(string registrableDomain, CancellationToken cancellationToken) =>
            Task.FromResult(registrableDomain == "fresh-shop.com"
                ? new RdapDomainInfo(RdapLookupStatus.Ok, created, null, Array.Empty<string>(), null)
                : RdapDomainInfo.Unavailable("unknown"));
    }
}
