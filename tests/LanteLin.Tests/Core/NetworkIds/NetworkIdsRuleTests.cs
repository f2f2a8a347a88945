/*
 * Checks the network IDS rule pack by feeding synthetic outbound-connection evidence through a
 * DetectionService that has a fixed clock, then asserting which findings come out. Each evidence
 * item carries its remote endpoint and port as attributes. Every timestamp is placed relative to
 * the fixed now, so it falls inside the 3-minute evidence window.
 */
using LanteLin.Contracts;
using LanteLin.Core.Detection;
using LanteLin.Core.NetworkIds;

namespace LanteLin.Tests.Core.NetworkIds;

public sealed class NetworkIdsRuleTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a fresh service on every call, so findings from one test never carry over to another.
    /// </summary>
    private static IReadOnlyList<Finding> Findings(IEnumerable<EvidenceItem> items)
    {
        // Wired as the composition root wires the IDS: the rule pack over a 3-minute evidence window.
        var service = new DetectionService(new[] { new FixedEvidenceSource(items.ToList()) },
            NetworkIdsRulePack.Rules(), TimeSpan.FromMinutes(3), () => Now);
        return service.GetFindingsAsync(new GetFindingsRequest(), CancellationToken.None).Result.Findings;
    }

    /// <summary>
    /// The n argument only keeps each evidence id unique; the remote attribute joins address and
    /// port, while remotePort holds the port on its own.
    /// </summary>
    private static EvidenceItem Outbound(int n, string pid, string remote, int port, DateTimeOffset at)
        => FixedEvidenceSource.Item($"net:{n}", "Network", "Connection.Outbound", pid, at,
            ("remote", $"{remote}:{port}"), ("remotePort", port.ToString()));

    [Fact]
    public void Regular_repeats_to_one_remote_are_reported_as_beaconing()
    {
        // Six connections 20 seconds apart, running from 120 down to 20 seconds before now, form
        // an evenly spaced series inside the window.
        var items = Enumerable.Range(0, 6).Select(i => Outbound(i, "pid:42", "203.0.113.7", 443, Now.AddSeconds(-120 + i * 20)));

        var finding = Assert.Single(Findings(items), f => f.FindingId.StartsWith("network.beaconing-periodicity:"));
        Assert.Equal(DetectionConfidence.High, finding.Confidence);
        Assert.Equal("NetworkIDS", finding.Category);
    }

    [Fact]
    public void Many_distinct_remotes_from_one_process_are_scan_like_fan_out()
    {
        // Twenty different remotes one second apart, all on port 443; the last assertion also
        // shows that 443 on its own does not trip the uncommon-port rule.
        var items = Enumerable.Range(0, 20).Select(i => Outbound(i, "pid:7", $"198.51.100.{i}", 443, Now.AddSeconds(-i)));

        var findings = Findings(items);

        var fanOut = Assert.Single(findings, f => f.FindingId == "network.scan-like-fanout:pid:7");
        Assert.Equal(DetectionConfidence.Medium, fanOut.Confidence);
        Assert.DoesNotContain(findings, f => f.FindingId.StartsWith("network.uncommon-port:"));
    }

    [Fact]
    public void Repeated_connections_to_an_uncommon_port_are_flagged_but_common_ports_are_not()
    {
        // Five different processes hit port 4444 and five others hit 443, so the flag has to come
        // from the count per port across processes, not from any single process.
        var items = Enumerable.Range(0, 5).Select(i => Outbound(i, $"pid:{i}", "192.0.2.1", 4444, Now.AddSeconds(-i * 10)))
            .Concat(Enumerable.Range(5, 5).Select(i => Outbound(i, $"pid:{i}", "192.0.2.2", 443, Now.AddSeconds(-i * 10))));

        var finding = Assert.Single(Findings(items), f => f.FindingId.StartsWith("network.uncommon-port:"));
        // The finding id is keyed by port, not by process or remote.
        Assert.Equal("network.uncommon-port:port:4444", finding.FindingId);
        Assert.Equal(DetectionSeverity.Low, finding.Severity);
    }
}
