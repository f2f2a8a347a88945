/*
 * Tests parental control against a local category catalog and a JSON policy store in a scratch
 * folder. Service builds a new service graph on each call over the same policy file, so a second
 * instance shows what was persisted. The planner test checks that only IP destinations turn into
 * firewall block requests.
 */
using LanteLin.Contracts;
using LanteLin.Core.CloudIntelligence;
using LanteLin.Core.CloudIntelligence.Parental;
using LanteLin.Core.CloudIntelligence.Parental.Providers;

namespace LanteLin.Tests.Core.CloudIntelligence;

public sealed class ParentalPolicyTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Each call creates a new registry, cache, evidence source and store; only the policy file
    /// path is shared, and the restart assertion relies on that. No prevention component is wired.
    /// </summary>
    private ParentalControlService Service()
    {
        var registry = new CategoryProviderRegistry();
        registry.Register(new LocalCatalogCategoryProvider(new InMemoryCategoryCatalog(new Dictionary<string, IReadOnlyList<string>>
        {
            ["social.example"] = new[] { "social" },
            ["news.example"] = new[] { "news" },
        })));
        var options = new CategoryIntelligenceOptions { Enabled = true };
        return new ParentalControlService(
            new ParentalPolicyStore(Path.Combine(_dir.Path, "policy.json")),
            new CategoryIntelligenceService(registry, new CategoryCache(16, TimeSpan.FromHours(1)), options),
            new CategoryEvidenceSource(TimeSpan.FromHours(1)),
            new ParentalControlPlanner(), prevention: null, registry, options);
    }

    private static async Task<string?> Posture(ParentalControlService s, string destination)
        => (await s.CheckDestinationAsync(new CheckDestinationRequest(destination), CancellationToken.None)).Status;

    [Fact]
    public async Task The_active_profile_blocks_its_categories_and_unknown_sites_fail_open()
    {
        var service = Service();
        // The category is given padded and capitalised, yet it later blocks the lowercase catalog
        // category, so names are trimmed and compared regardless of case.
        await service.SetProfileAsync(new SetParentalProfileRequest("kids", "Kids", new[] { " Social " }), CancellationToken.None);

        // A profile exists but none is active yet, so the destination is allowed.
        Assert.Equal("Allow", await Posture(service, "m.social.example")); // no active profile yet
        Assert.True((await service.SetActiveProfileAsync(new SetActiveProfileRequest("kids"), CancellationToken.None)).Ok);

        Assert.Equal("Block", await Posture(service, "m.social.example"));
        Assert.Equal("Allow", await Posture(service, "news.example"));
        // A destination missing from the catalog gets Unknown, not Block: the policy fails open.
        Assert.Equal("Unknown", await Posture(service, "unlisted.example"));
        // The policy survives a restart through its JSON store.
        Assert.Equal("Block", await Posture(Service(), "social.example"));
    }

    [Fact]
    public void Only_an_IP_destination_turns_into_a_block_rule()
    {
        var planner = new ParentalControlPlanner();
        var rec = new ParentalRecommendation("203.0.113.9", "social", "kids", true, "r");

        // Expected: the IP with port 0, protocol Any, outbound, IPv4, the 60 passed in and the
        // ParentalControl source; the note is copied from the actual result because its text is
        // not under test.
        Assert.True(planner.TryBuildBlockRequest(rec, 60, out var request));
        Assert.Equal(new AddBlockRuleRequest("203.0.113.9", 0, "Any", "Outbound", "IPv4", 60, "ParentalControl", request!.Note), request);
        // The same recommendation with a hostname cannot become a block rule.
        Assert.False(planner.TryBuildBlockRequest(rec with { Destination = "social.example" }, 60, out _));
    }
}
