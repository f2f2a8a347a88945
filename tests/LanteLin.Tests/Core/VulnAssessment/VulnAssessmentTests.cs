/*
 * Tests version comparison, risk scoring and a full assessment run. The assessment wires up a fake
 * inventory provider and a throwing one, an NVD provider and a KEV enricher. Both network clients
 * share one HttpClient whose handler answers from canned JSON and records each URL, and the caches
 * live in a scratch folder. Inventory feeds the NVD provider, the KEV enricher marks its CVE
 * matches, and RiskEngine turns the findings into a score and a level.
 */
using System.Net;
using LanteLin.Contracts;
using LanteLin.Core.VulnAssessment;
using LanteLin.Core.VulnAssessment.Intelligence;

namespace LanteLin.Tests.Core.VulnAssessment;

public sealed class VulnAssessmentTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>Answers NVD and KEV requests from canned JSON; never reaches the network.</summary>
    private sealed class FeedHandler : HttpMessageHandler
    {
        /// <summary>
        /// Holds every request URL in order, so a test can count how many calls reached the feeds.
        /// </summary>
        public List<string> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var url = request.RequestUri!.ToString();
            Requests.Add(url);
            // Any NVD URL gets the same body whatever its query, only the exact KEV feed URL gets
            // the KEV body, and everything else gets 404.
            var body = url.StartsWith(NvdHttpClient.BaseUrl) ? Nvd : url == KevHttpClient.FeedUrl ? Kev : null;
            return Task.FromResult(body is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }

        /// <summary>
        /// The first CVE matches any version below 24.07 and has a CVSS 3.1 severity; the second
        /// matches only version 19.00 and has only a CVSS 2 severity.
        /// </summary>
        private const string Nvd = """
            {"vulnerabilities":[
              {"cve":{"id":"CVE-2024-0001","descriptions":[{"lang":"en","value":"Heap overflow."}],
                "metrics":{"cvssMetricV31":[{"cvssData":{"baseSeverity":"CRITICAL"}}]},
                "configurations":[{"nodes":[{"cpeMatch":[{"vulnerable":true,"criteria":"cpe:2.3:a:7-zip:7-zip:*:*:*:*:*:*:*:*","versionEndExcluding":"24.07"}]}]}]}},
              {"cve":{"id":"CVE-2020-0002","descriptions":[{"lang":"en","value":"Old bug."}],
                "metrics":{"cvssMetricV2":[{"baseSeverity":"MEDIUM"}]},
                "configurations":[{"nodes":[{"cpeMatch":[{"vulnerable":true,"criteria":"cpe:2.3:a:7-zip:7-zip:19.00:*:*:*:*:*:*:*"}]}]}]}}
            ]}
            """;

        /// <summary>
        /// Lists only the first CVE, so only its findings become known exploited.
        /// </summary>
        private const string Kev = """{"vulnerabilities":[{"cveID":"CVE-2024-0001"}]}""";
    }

    private sealed class FakeInventory(params InstalledSoftware[] software) : IInventoryProvider
    {
        public string Id => "fake";
        public Task<InventoryResult> CollectAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new InventoryResult(SystemInventory.Empty with { Software = software }, VulnProviderState.Ok));
    }

    private sealed class FailingInventory : IInventoryProvider
    {
        public string Id => "broken";
        /// <summary>
        /// Throws as soon as it is called rather than returning a faulted task, so the service has
        /// to guard the call itself.
        /// </summary>
        public Task<InventoryResult> CollectAsync(CancellationToken cancellationToken) => throw new IOException("registry gone");
    }

    [Theory]
    [InlineData("24.06", "24.07", -1)]
    [InlineData("V7.10", "7.10.0", 0)]
    [InlineData("120.0.6099.199", "119.0.6045.200", 1)]
    [InlineData("1.10", "1.9", 1)]
    public void Versions_compare_numerically(string a, string b, int sign)
    {
        Assert.True(SoftwareVersion.TryParse(a, out var va));
        Assert.True(SoftwareVersion.TryParse(b, out var vb));
        Assert.Equal(sign, Math.Sign(va.CompareTo(vb)));
    }

    [Fact]
    public void Risk_weights_severity_and_known_exploitation()
    {
        var engine = new RiskEngine();
        VulnerabilityFinding F(VulnFindingSeverity s, bool kev = false) => new("x", "x", s, VulnFindingCategory.OutdatedSoftware, KnownExploited: kev);

        Assert.Equal(new RiskSummary(0, "None"), engine.Assess(Array.Empty<VulnerabilityFinding>()));
        Assert.Equal(new RiskSummary(13, "Low"), engine.Assess(new[] { F(VulnFindingSeverity.Medium), F(VulnFindingSeverity.Low) }));
        // A single Low finding scores only 6 yet is rated High because it is known exploited,
        // while 13 from Medium plus Low stays Low, so the level does not follow from the score
        // alone.
        Assert.Equal(new RiskSummary(6, "High"), engine.Assess(new[] { F(VulnFindingSeverity.Low, kev: true) }));
        // Five High findings are expected to reach exactly 100 and Critical.
        Assert.Equal(new RiskSummary(100, "Critical"), engine.Assess(Enumerable.Repeat(F(VulnFindingSeverity.High), 5).ToArray()));
    }

    [Fact]
    public async Task Assessment_matches_nvd_ranges_marks_kev_and_survives_a_failing_provider()
    {
        var handler = new FeedHandler();
        using var http = new HttpClient(handler);
        var service = new VulnerabilityAssessmentService(
            new VulnAssessmentProviders(
                new IInventoryProvider[] { new FakeInventory(new InstalledSoftware("7-Zip 24.06 (x64)", "24.06"), new InstalledSoftware("7-Zip", "19.00")), new FailingInventory() },
                intelligenceProviders: new IVulnerabilityIntelligenceProvider[]
                {
                    new NvdVulnerabilityProvider(new NvdHttpClient(http), new NvdCacheStore(Path.Combine(_dir.Path, "nvd")),
                        new ProductMappingCatalog(), TimeSpan.Zero),
                },
                enrichers: new IFindingEnricher[] { new KevEnricher(new KevHttpClient(http), new KevCacheStore(Path.Combine(_dir.Path, "kev"))) }),
            new RiskEngine());

        var report = await service.RunAsync(CancellationToken.None);
        // The second report is discarded; this run matters only for the request count checked
        // below.
        await service.RunAsync(CancellationToken.None);

        // Both installed versions, 24.06 and 19.00, lie below 24.07, so the first CVE matches each
        // of them, while the second CVE matches only the exact 19.00. Evidence is the display name
        // followed by the version, so a name that already holds its version shows it twice.
        Assert.Equal(
            new (string?, string?, bool)[]
            {
                ("CVE-2024-0001", "Installed: 7-Zip 19.00", true),
                ("CVE-2024-0001", "Installed: 7-Zip 24.06 (x64) 24.06", true),
                ("CVE-2020-0002", "Installed: 7-Zip 19.00", false),
            },
            report.Findings.Select(f => (f.CveId, f.Evidence, f.KnownExploited)));
        // The first finding is expected as High even though its feed severity is CRITICAL.
        Assert.Equal(VulnFindingSeverity.High, report.Findings[0].Severity);
        Assert.Equal("Critical", report.Risk.Level);
        // The throwing provider is reported with state Error, and the other providers still
        // produce findings.
        Assert.Equal("Error", report.Providers.Single(p => p.Provider == "broken").State);
        // The second run is answered from the caches: one NVD and one KEV request in all.
        Assert.Equal(2, handler.Requests.Count);
    }
}
