/*
 * Sets up one profile that blocks the gambling category and makes it active, then checks
 * destinations and applies blocks that become prevention rules. The finally block removes the rule
 * it created and reactivates the profile that was active before.
 */
using LanteLin.Contracts;

namespace LanteLin.Tests.Service.Jobs;

/// <summary>
/// Parental control through the started service, classified by the catalog shipped beside it
/// (rules/parental/categories.json). Off Windows the prevention driver is absent: a rule is held
/// and listed, not enforced.
/// </summary>
[Collection(ServiceStartCollection.Name)]
public sealed class ParentalJobTests(ServiceStartFixture service)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task J51_Parental_control_blocks_a_catalogued_category_by_host_and_IP()
    {
        await using var client = service.CreateClient();
        const string profileId = "parental-test-profile";
        // The active profile id is saved first so the finally block can reactivate it, because the
        // profile settings are shared with other tests.
        var previous = (await client.GetParentalPolicyAsync(Ct)).ActiveProfileId;
        string? ruleId = null;
        try
        {
            Assert.True((await client.SetParentalProfileAsync(
                new SetParentalProfileRequest(profileId, "Parental test", new[] { "gambling" }), Ct)).Ok);
            Assert.True((await client.SetActiveProfileAsync(profileId, Ct)).Ok);
            // Upserting the active profile under another letter case keeps it active.
            Assert.True((await client.SetParentalProfileAsync(
                new SetParentalProfileRequest(profileId.ToUpperInvariant(), "Parental test", new[] { "gambling" }), Ct)).Ok);

            Assert.True((await client.GetParentalStatusAsync(Ct)).Status.Enabled);
            Assert.Equal("Block", (await client.CheckDestinationAsync("casino.example", Ct)).Status);
            Assert.Equal("Block", (await client.CheckDestinationAsync("203.0.113.50", Ct)).Status);
            Assert.Equal("Allow", (await client.CheckDestinationAsync("social.example", Ct)).Status);
            Assert.NotEmpty((await client.GetParentalFindingsAsync(Ct)).Findings);

            // A block by IP becomes a prevention rule tagged ParentalControl for port 0 and
            // protocol ANY. A block by host name is refused with an error naming the Network
            // Protection driver.
            var byIp = await client.ApplyParentalBlockAsync("203.0.113.50", 600, Ct);
            // The rule id is kept before any assertion runs, so the finally block can remove the
            // rule even if a later check fails.
            ruleId = byIp.RuleId;
            var byHost = await client.ApplyParentalBlockAsync("casino.example", 600, Ct);

            Assert.True(byIp.Ok, byIp.Error);
            var rule = Assert.Single((await client.GetPreventionStatusAsync(Ct)).Status.Rules, r => r.RuleId == ruleId);
            Assert.Equal(("203.0.113.50", 0, "ANY", "ParentalControl"), (rule.RemoteAddress, rule.RemotePort, rule.Protocol, rule.Source));
            Assert.False(byHost.Ok);
            Assert.Contains("needs the Network Protection driver", byHost.Error);
        }
        finally
        {
            if (ruleId is not null) await client.RemoveBlockRuleAsync(ruleId, Ct);
            await client.SetActiveProfileAsync(previous!, Ct);
        }
    }
}
