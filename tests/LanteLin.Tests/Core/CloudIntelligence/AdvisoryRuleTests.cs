/*
 * Exercises the cloud reputation, breach and category-classification paths end to end. Each test
 * builds one service, its evidence source and a DetectionService that reads only that source with
 * the matching rule set. Fake providers answer every request with a fixed adverse result, so the
 * assertions can follow one result from provider through service and evidence into a finding.
 * Options start disabled or registries start empty, and each test changes them partway through to
 * show that the gates hold until then.
 */
using LanteLin.Contracts;
using LanteLin.Core.CloudIntelligence;
using LanteLin.Core.CloudIntelligence.DarkWeb;
using LanteLin.Core.CloudIntelligence.Parental;
using LanteLin.Core.CloudIntelligence.Parental.Providers;
using LanteLin.Core.Detection;

namespace LanteLin.Tests.Core.CloudIntelligence;

/// <summary>The cloud, breach and category paths, wired as the composition root wires them (empty registries, features off).</summary>
public sealed class AdvisoryRuleTests
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest in hex; the finding id below is expected
    /// to carry this lowercase form even when the lookup is made in uppercase.
    /// </summary>
    private const string BadHash = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

    /// <summary>
    /// Counts lookups so the test can prove that the disabled state and the cache each keep the
    /// provider from being called.
    /// </summary>
    private sealed class FakeCloudProvider : ICloudReputationProvider
    {
        public int Calls;
        public string Name => "TestCloud";
        public bool IsConfigured => true;
        public CloudProviderCapabilities Capabilities => CloudProviderCapabilities.HashReputation;
        /// <summary>
        /// Answers each request with a Malicious, High-confidence verdict that echoes the request's
        /// hash, so any hash that reaches it comes back adverse.
        /// </summary>
        public Task<IReadOnlyList<CloudReputation>> LookupAsync(IReadOnlyList<CloudReputationRequest> requests, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult<IReadOnlyList<CloudReputation>>(requests
                .Select(r => new CloudReputation(r.Sha256, CloudReputationVerdict.Malicious, DetectionConfidence.High, "x", DateTimeOffset.UtcNow, null))
                .ToList());
        }
    }

    private sealed class FakeBreachProvider : IBreachProvider
    {
        public string Name => "TestBreach";
        public bool IsConfigured => true;
        public BreachProviderCapabilities Capabilities => BreachProviderCapabilities.EmailLookup;
        /// <summary>
        /// Every request matches one breach whose data classes include card data; the result is
        /// keyed by the correlation handle, never by the email, which is what lets the finding be
        /// checked for the address's absence.
        /// </summary>
        public Task<IReadOnlyList<BreachLookupResult>> LookupAsync(IReadOnlyList<BreachRequest> requests, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<BreachLookupResult>>(requests
                .Select(r => new BreachLookupResult(r.CorrelationHandle, new[] { new BreachMatch("ShopLeak", null, new[] { "Emails", "Credit cards" }) }))
                .ToList());
    }

    /// <summary>
    /// Blocks on the findings query and asserts exactly one finding; the detection service collects
    /// from the evidence sources it was built with.
    /// </summary>
    private static Finding SingleFinding(IDetectionCommandHandler handler)
        => Assert.Single(handler.GetFindingsAsync(new GetFindingsRequest(), CancellationToken.None).Result.Findings);

    [Fact]
    public async Task Cloud_reputation_is_off_until_consented_then_a_malicious_verdict_becomes_a_high_finding()
    {
        var registry = new CloudProviderRegistry();
        var cache = new CloudReputationCache(16, TimeSpan.FromHours(1));
        var options = new CloudReputationOptions { Enabled = false };
        var reputation = new CloudReputationService(registry, cache, options);
        var evidence = new CloudReputationEvidenceSource(TimeSpan.FromMinutes(10));
        var provider = new FakeCloudProvider();
        // The last argument is a factory the service uses to get a provider; the provider is not
        // reached until protection is switched on.
        var cloud = new CloudProtectionService(reputation, new CloudReputationDetector(reputation, evidence), cache, registry, options, _ => provider);
        var findings = new DetectionService(new IEvidenceSource[] { evidence }, CloudReputationRule.Rules());

        // With Enabled false the check answers Unknown without calling the provider, and the
        // status reports Off.
        var off = await cloud.CheckHashAsync(new CheckHashReputationRequest(BadHash), CancellationToken.None);
        Assert.Equal("Unknown", off.Reputation!.Verdict);
        Assert.Equal(0, provider.Calls);
        Assert.Equal("Off", (await cloud.GetStatusAsync(new GetCloudProtectionStatusRequest(), CancellationToken.None)).Status.State);

        await cloud.SetCloudProtectionAsync(new SetCloudProtectionRequest(true, true), CancellationToken.None);
        // Querying in uppercase and then in lowercase shows the cache treats both as one key: the
        // second lookup is a cache hit and the provider count stays at 1.
        var on = await cloud.CheckHashAsync(new CheckHashReputationRequest(BadHash.ToUpperInvariant()), CancellationToken.None);
        var cached = await cloud.CheckHashAsync(new CheckHashReputationRequest(BadHash), CancellationToken.None);

        Assert.Equal("Malicious", on.Reputation!.Verdict);
        Assert.False(on.Reputation.FromCache);
        Assert.True(cached.Reputation!.FromCache);
        Assert.Equal(1, provider.Calls);
        var finding = SingleFinding(findings);
        Assert.Equal(DetectionSeverity.High, finding.Severity);
        // The id joins the rule prefix with the lowercase hash, so the uppercase query above still
        // yields this id.
        Assert.Equal($"cloud.reputation-adverse:sha256:{BadHash}", finding.FindingId);
    }

    [Fact]
    public async Task A_breach_check_needs_consent_and_a_provider_and_reports_card_data_as_critical_without_the_email()
    {
        var registry = new BreachProviderRegistry();
        var options = new BreachIntelligenceOptions { Enabled = false };
        var evidence = new BreachEvidenceSource(TimeSpan.FromHours(12));
        var darkWeb = new DarkWebMonitoringService(new BreachDetector(new BreachIntelligenceService(registry, options), evidence), registry, options);
        var findings = new DetectionService(new IEvidenceSource[] { evidence }, BreachRiskRule.Rules());

        // No provider is registered yet, so the check reports Offline even though consent is
        // given.
        Assert.Equal("Offline", (await darkWeb.CheckBreachAsync(new CheckBreachRequest("me@example.com", true), CancellationToken.None)).Status);
        registry.Register(new FakeBreachProvider());
        options.Enabled = true;
        // The second request argument is consent; without it the service answers NotConsented
        // instead of looking up.
        Assert.Equal("NotConsented", (await darkWeb.CheckBreachAsync(new CheckBreachRequest("me@example.com", false), CancellationToken.None)).Status);
        // Input that is not an email address is rejected before any lookup.
        Assert.False((await darkWeb.CheckBreachAsync(new CheckBreachRequest("not-an-email", true), CancellationToken.None)).Accepted);

        var found = await darkWeb.CheckBreachAsync(new CheckBreachRequest("me@example.com", true), CancellationToken.None);

        Assert.True(found.Accepted);
        // Card data among the data classes raises the exposure to Critical, and the same severity
        // reaches the detection finding.
        Assert.Equal("Critical", Assert.Single(found.Exposures).Severity);
        var finding = SingleFinding(findings);
        Assert.Equal(DetectionSeverity.Critical, finding.Severity);
        Assert.DoesNotContain("me@example.com", finding.FindingId + finding.Explanation);
    }

    [Fact]
    public async Task A_classified_destination_becomes_an_advisory_category_finding()
    {
        var registry = new CategoryProviderRegistry();
        var catalog = new InMemoryCategoryCatalog(new Dictionary<string, IReadOnlyList<string>> { ["games.example"] = new[] { "Gaming" } });
        var evidence = new CategoryEvidenceSource(TimeSpan.FromHours(12));
        var category = new CategoryIntelligenceService(registry, new CategoryCache(16, TimeSpan.FromHours(1)), new CategoryIntelligenceOptions { Enabled = true });
        var findings = new DetectionService(new IEvidenceSource[] { evidence }, CategoryClassificationRule.Rules());

        // No category provider is registered yet, so classification returns nothing.
        Assert.Empty(await category.ClassifyAsync(new[] { new CategoryRequest("play.games.example") }));
        registry.Register(new LocalCatalogCategoryProvider(catalog));
        // The catalog lists only the parent domain, yet the subdomain is classified, so lookups
        // match on domain suffix; the result is pushed into the evidence source by hand.
        evidence.Submit(await category.ClassifyAsync(new[] { new CategoryRequest("play.games.example") }));

        var finding = SingleFinding(findings);
        // The category is lowercased in the finding id ("Gaming" becomes "gaming"), and the
        // advisory finding has Low severity.
        Assert.Equal("parental.category-classification:destination:play.games.example:gaming", finding.FindingId);
        Assert.Equal(DetectionSeverity.Low, finding.Severity);
    }
}
