using LanteLin.Contracts;
using LanteLin.Core.NetworkPrevention;
using LanteLin.Kernel.Contracts;
using LanteLin.Service.Drivers;

namespace LanteLin.Tests.Drivers;

public class NetworkPreventionServiceTests
{
    /// <summary>
    /// Records every CommitBatch call and counts heartbeats. Version and status queries return
    /// null.
    /// </summary>
    private sealed class RecordingClient : INetworkPreventionClient
    {
        public List<(IReadOnlyList<PreventionFilterSpec> Adds, IReadOnlyList<PreventionFilterSpec> Removes)> Batches { get; } = new();
        public int Heartbeats { get; private set; }
        public bool IsDriverAvailable() => true;
        public KernelDriverAvailability GetAvailability() => KernelDriverAvailability.Available;
        public PreventionVersion? GetVersion() => null;
        public PreventionStatus? GetStatus() => null;
        public bool SetEnabled(bool enabled) => true;
        public bool Heartbeat() { Heartbeats++; return true; }
        public bool ClearAll() => true;
        public bool CommitBatch(IReadOnlyList<PreventionFilterSpec> adds, IReadOnlyList<PreventionFilterSpec> removes)
        {
            Batches.Add((adds, removes));
            return true;
        }
    }

    /// <summary>
    /// Time moves only when a test sets Now, which keeps TTL expiry deterministic.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Every rule here targets port 443, TCP, outbound, IPv4. The TTL is in seconds: 60 expires
    /// once the clock is 61 seconds on.
    /// </summary>
    private static AddBlockRuleRequest Block(string address, int? ttl = null) =>
        new(address, 443, "TCP", "Outbound", "IPv4", ttl, null, null);

    [Fact]
    public async Task An_enabled_service_stages_the_rule_in_the_driver_and_refuses_protected_addresses()
    {
        var client = new RecordingClient();
        var audit = new List<string>();
        var service = new NetworkPreventionService(client, new DefaultSafetyAllowlist(() => new[] { "10.0.0.0/8" }), null, audit.Add);
        // Enables the service with no prior rules before any add.
        service.Restore(true, Array.Empty<NetworkBlockRule>());

        var added = await service.AddBlockRuleAsync(Block("203.0.113.7"), default);
        // Loopback is not in the configured list, so its refusal comes from the allowlist's
        // built-in protection.
        var loopback = await service.AddBlockRuleAsync(Block("127.0.0.1"), default);
        var extra = await service.AddBlockRuleAsync(Block("10.1.2.3"), default);

        Assert.True(added.Ok);
        var spec = Assert.Single(client.Batches.Last().Adds);
        // The IPv4 address sits in the first four bytes of RemoteAddr. The array may be longer.
        Assert.Equal(new byte[] { 203, 0, 113, 7 }, spec.RemoteAddr.Take(4));
        Assert.Equal((ushort)443, spec.RemotePort);
        // TCP is staged as IP protocol number 6 (and UDP as 17, below).
        Assert.Equal((ushort)6, spec.Protocol);
        Assert.False(loopback.Ok);
        Assert.False(extra.Ok);
        Assert.Contains("10.0.0.0/8", extra.Error);
        // Only the accepted rule is kept; refused rules leave no trace in status.
        Assert.Single((await service.GetStatusAsync(new GetPreventionStatusRequest(), default)).Status.Rules);
        Assert.Contains(audit, line => line.Contains("refused 127.0.0.1"));
    }

    [Fact]
    public async Task The_heartbeat_expires_timed_rules_and_feeds_the_driver()
    {
        var client = new RecordingClient();
        var clock = new ManualClock();
        NetworkPreventionSnapshot? persisted = null;
        var service = new NetworkPreventionService(client, new DefaultSafetyAllowlist(), clock, null, 256, s => persisted = s);
        service.Restore(true, Array.Empty<NetworkBlockRule>());
        await service.AddBlockRuleAsync(Block("198.51.100.9", ttl: 60), default);

        // 61 seconds passes a 60-second TTL by one second.
        clock.Now = clock.Now.AddSeconds(61);
        service.Heartbeat();

        // The persisted snapshot drops the expired rule.
        Assert.Empty(persisted!.Rules);
        Assert.Single(client.Batches.Last().Removes);
        // One Heartbeat call forwards exactly one driver heartbeat.
        Assert.Equal(1, client.Heartbeats);
    }

    [Fact]
    public async Task An_Any_protocol_rule_is_one_rule_staged_as_a_TCP_and_a_UDP_filter()
    {
        var client = new RecordingClient();
        var service = new NetworkPreventionService(client, new DefaultSafetyAllowlist());
        service.Restore(true, Array.Empty<NetworkBlockRule>());

        var added = await service.AddBlockRuleAsync(new("203.0.113.9", 0, "Any", "Outbound", "IPv4", null, null, null), default);
        await service.RemoveBlockRuleAsync(new RemoveBlockRuleRequest(added.Rule!.RuleId), default);

        Assert.True(added.Ok, added.Error);
        // Batches[^2] is the add and [^1] the remove. The one rule is staged as two filters and
        // removed as two.
        Assert.Equal(new ushort[] { 6, 17 }, client.Batches[^2].Adds.Select(s => s.Protocol));
        Assert.Equal(new ushort[] { 6, 17 }, client.Batches[^1].Removes.Select(s => s.Protocol));
    }
}
