/*
 * Tests firewall health scanning, remediation and rule querying with in-memory fakes for each
 * provider. FirewallService turns a snapshot plus the service state into health findings and
 * ordered recommendations, and it keeps the last result. FirewallRemediationService sends one
 * action to the remediator, writes an audit record and rescans after an applied change. The rule
 * query service reuses its extracted rules until a refresh is requested.
 */
using LanteLin.Contracts;
using LanteLin.Core.Firewall;

namespace LanteLin.Tests.Core.Firewall;

public sealed class FirewallTests
{
    private sealed class FakeStatus(FirewallSnapshot snapshot) : IFirewallStatusProvider
    {
        public Task<FirewallSnapshot> GetSnapshotAsync(CancellationToken cancellationToken) => Task.FromResult(snapshot);
    }

    private sealed class FakeServiceState(FirewallServiceState state) : IFirewallServiceStateProvider
    {
        public FirewallServiceState GetState() => state;
    }

    /// <summary>
    /// Records each call as text so tests can see which action ran for which profile, and always
    /// returns the fixed outcome.
    /// </summary>
    private sealed class FakeRemediator(FirewallRemediationOutcome outcome) : IFirewallRemediator
    {
        public List<string> Calls { get; } = new();
        public FirewallRemediationOutcome EnableProfile(FirewallProfile profile) { Calls.Add("enable:" + profile); return outcome; }
        public FirewallRemediationOutcome SetDefaultInboundBlock(FirewallProfile profile) { Calls.Add("block:" + profile); return outcome; }
        public FirewallRemediationOutcome StartFirewallService() { Calls.Add("start"); return outcome; }
    }

    private sealed class MemoryAudit : IFirewallAudit
    {
        public List<FirewallAuditRecord> Records { get; } = new();
        public void Append(FirewallAuditRecord record) => Records.Add(record);
        /// <summary>
        /// Returns at most max records, in the order they were appended.
        /// </summary>
        public IReadOnlyList<FirewallAuditRecord> Read(int max) => Records.Take(max).ToArray();
    }

    private sealed class FakeRules(FirewallRuleExtract extract) : IFirewallRuleProvider
    {
        /// <summary>
        /// Counts extractions so the test can tell a reused rule set from a freshly read one.
        /// </summary>
        public int Calls { get; private set; }
        public Task<FirewallRuleExtract> GetRulesAsync(CancellationToken cancellationToken) { Calls++; return Task.FromResult(extract); }
    }

    /// <summary>
    /// Builds an available snapshot holding the given profiles and empty rule summaries.
    /// </summary>
    private static FirewallSnapshot Snapshot(params FirewallProfileState[] profiles) => new(
        FirewallProviderStatus.Available, profiles, FirewallRuleSummary.Empty, Array.Empty<FirewallProfileRuleSummary>(), false, null);

    [Fact]
    public async Task Scan_rates_health_and_orders_recommendations_by_severity()
    {
        var service = new FirewallService(
            new FakeStatus(Snapshot(
                new FirewallProfileState(FirewallProfile.Domain, true, FirewallAction.Block, FirewallAction.Allow, false),
                new FirewallProfileState(FirewallProfile.Public, false, FirewallAction.Allow, FirewallAction.Allow, false))),
            new FakeServiceState(FirewallServiceState.Stopped));

        var status = await service.ScanAsync(CancellationToken.None);

        Assert.Same(status, service.LastResult);
        Assert.Equal(FirewallHealthStatus.Degraded, status.Health.Status);
        Assert.Equal(2, status.Health.Findings.Count(f => f.IsConcern));
        // Severity order puts the stopped service first, then enabling Public, then setting
        // Public's inbound default to block.
        Assert.Equal(
            new[] { "service-stopped", "enable-profile:Public", "inbound-block:Public" },
            status.Recommendations.Select(r => r.Id));
    }

    [Fact]
    public async Task Unreadable_firewall_is_unknown_not_degraded()
    {
        var service = new FirewallService(
            new FakeStatus(new FirewallSnapshot(FirewallProviderStatus.Unavailable, Array.Empty<FirewallProfileState>(),
                FirewallRuleSummary.Empty, Array.Empty<FirewallProfileRuleSummary>(), false, "n/a")),
            new FakeServiceState(FirewallServiceState.Running));

        var status = await service.ScanAsync(CancellationToken.None);

        // A status that cannot be read rates as Unknown and yields a single recommendation,
        // instead of counting as degraded.
        Assert.Equal(FirewallHealthStatus.Unknown, status.Health.Status);
        Assert.Equal("status-unreadable", Assert.Single(status.Recommendations).Id);
    }

    [Fact]
    public async Task Remediation_through_the_handler_applies_audits_and_rescans()
    {
        var snapshot = Snapshot(new FirewallProfileState(FirewallProfile.Private, false, FirewallAction.Block, FirewallAction.Allow, false));
        var firewall = new FirewallService(new FakeStatus(snapshot), new FakeServiceState(FirewallServiceState.Running));
        var remediator = new FakeRemediator(FirewallRemediationOutcome.Applied);
        var audit = new MemoryAudit();
        var handler = new FirewallCommandHandler(firewall, null, new FirewallRemediationService(firewall, remediator, audit));

        // The action name is padded and the profile is lowercase; the handler still resolves both
        // and reports "Private".
        var response = await handler.ApplyRemediationAsync(new FirewallRemediationRequestDto(" EnableProfile ", "private"), CancellationToken.None);

        Assert.Equal("Applied", response.Outcome);
        Assert.Equal("Private", response.Profile);
        Assert.Equal(new[] { "enable:Private" }, remediator.Calls);
        // An applied remediation writes one audit record that is not flagged as a concern.
        Assert.False(Assert.Single(audit.Records).IsConcern);
        // LastResult is set even though ScanAsync was never called, so the applied remediation
        // triggered a rescan.
        Assert.NotNull(firewall.LastResult);
    }

    [Fact]
    public async Task Remediation_refuses_a_profile_action_without_a_profile_and_reports_access_denied()
    {
        var firewall = new FirewallService(new FakeStatus(Snapshot()), new FakeServiceState(FirewallServiceState.Running));
        var remediator = new FakeRemediator(FirewallRemediationOutcome.AccessDenied);
        var audit = new MemoryAudit();
        var service = new FirewallRemediationService(firewall, remediator, audit);

        // SetDefaultInboundBlock needs a profile; with none it fails without reaching the
        // remediator.
        var missing = await service.ApplyAsync(new FirewallRemediationRequest(FirewallRemediationAction.SetDefaultInboundBlock, null), CancellationToken.None);
        // Starting the service is not a profile action, so the profile passed in is dropped from
        // the result.
        var denied = await service.ApplyAsync(new FirewallRemediationRequest(FirewallRemediationAction.StartFirewallService, FirewallProfile.Public), CancellationToken.None);

        Assert.Equal(FirewallRemediationOutcome.Failed, missing.Outcome);
        Assert.Equal(FirewallRemediationOutcome.AccessDenied, denied.Outcome);
        Assert.Null(denied.Profile);
        Assert.Equal(new[] { "start" }, remediator.Calls);
        // The two requests produce just one audit record, flagged as a concern, and neither
        // triggers a rescan.
        Assert.True(Assert.Single(audit.Records).IsConcern);
        Assert.Null(firewall.LastResult);
    }

    [Fact]
    public async Task Rule_query_filters_pages_hides_program_paths_and_rescans_only_on_refresh()
    {
        // Every rule carries the same profile and a full program path, so the test can check that
        // only the file name is exposed.
        FirewallRuleDetail Rule(string name, FirewallRuleDirection dir, bool enabled) => new(
            name, dir, FirewallAction.Allow, enabled, new[] { FirewallProfile.Private }, "TCP", "443", "*",
            @"C:\Users\bob\AppData\app.exe", "group");
        var provider = new FakeRules(new FirewallRuleExtract(FirewallProviderStatus.Ok, new[]
        {
            Rule("Alpha in", FirewallRuleDirection.Inbound, true),
            Rule("Beta in", FirewallRuleDirection.Inbound, false),
            Rule("Gamma in", FirewallRuleDirection.Inbound, true),
            Rule("Delta out", FirewallRuleDirection.Outbound, true),
        }, Unreadable: 1, Truncated: false));
        var handler = new FirewallRuleCommandHandler(new FirewallRuleQueryService(provider));

        // Inbound and enabled leaves two rules (Alpha and Gamma); a limit of one returns the first
        // and marks the page truncated.
        var page = (await handler.GetRulesAsync(new GetFirewallRulesRequest(Direction: "inbound", EnabledOnly: true, Limit: 1), CancellationToken.None)).RuleSet;
        // An unrecognised profile name does not throw, and it does not cause a new extraction.
        await handler.GetRulesAsync(new GetFirewallRulesRequest(Profile: "bogus"), CancellationToken.None);
        await handler.GetRulesAsync(new GetFirewallRulesRequest(Refresh: true), CancellationToken.None);

        Assert.Equal(2, page.TotalMatched);
        Assert.Equal(4, page.TotalAvailable);
        Assert.True(page.Truncated);
        Assert.Equal("Alpha in", Assert.Single(page.Rules).Name);
        Assert.Equal("app.exe", page.Rules[0].ApplicationName);
        // Two extractions: one for the first query and one for the refresh; the second query
        // reuses the first extract.
        Assert.Equal(2, provider.Calls);
    }
}
