/*
 * Three count-threshold rules over Network-source evidence: distinct outbound remotes per process,
 * inbound accepts per local port, and all network events per process. Each rule groups the
 * evidence and drops groups below its medium threshold. It rates confidence High at or above its
 * high threshold. It then emits a Medium-severity finding through NetworkIdsRulePack.Make that
 * carries at most the first 12 evidence items of the group.
 */
using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.NetworkIds;

/// <summary>A single process that connects to many distinct remote endpoints in the window — the
/// network-side fingerprint of a port scanner. Threshold-tunable.</summary>
public sealed class ScanLikeFanOutRule : IDetectionRule
{
    /// <summary>
    /// Both thresholds are inclusive lower bounds; if high is at or below medium, every finding
    /// that passes is High.
    /// </summary>
    private readonly int _medium, _high;
    public ScanLikeFanOutRule(int mediumThreshold = 20, int highThreshold = 40) { _medium = mediumThreshold; _high = highThreshold; }

    public string RuleId => "network.scan-like-fanout";

    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        var findings = new List<Finding>();
        // Only outbound events count, grouped by Subject compared ordinally, so subjects differing
        // in case are treated as separate processes.
        foreach (var process in NetworkIdsRulePack.Network(evidence).Where(i => i.Kind == "Connection.Outbound")
                     .GroupBy(i => i.Subject, StringComparer.Ordinal))
        {
            // Events without a remote attribute are dropped, and repeats to one remote count once:
            // 25 connections to 19 remotes stays below the default 20.
            var distinct = process.Select(i => NetworkIdsRulePack.Attr(i, "remote")).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).Count();
            if (distinct < _medium) continue;
            // With the defaults, 20 to 39 distinct remotes give Medium and 40 or more give High.
            var conf = distinct >= _high ? DetectionConfidence.High : DetectionConfidence.Medium;
            // The finding id is the rule id plus the process subject, so one process yields at
            // most one finding per evaluation.
            findings.Add(NetworkIdsRulePack.Make(RuleId, process.Key, DetectionSeverity.Medium, conf, process.Take(12).ToList(), now(),
                $"reached {distinct} distinct outbound endpoint(s) in the window (scan-like fan-out)."));
        }
        return findings;
    }
}

/// <summary>Bursts of inbound accepts on one listening port — a flood/scan indicator. Threshold-tunable.</summary>
public sealed class InboundAcceptBurstRule : IDetectionRule
{
    private readonly int _medium, _high;
    public InboundAcceptBurstRule(int mediumThreshold = 15, int highThreshold = 30) { _medium = mediumThreshold; _high = highThreshold; }

    public string RuleId => "network.inbound-accept-burst";

    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        var findings = new List<Finding>();
        foreach (var port in NetworkIdsRulePack.Network(evidence).Where(i => i.Kind == "Connection.Inbound")
                     .GroupBy(i => NetworkIdsRulePack.Attr(i, "localPort"), StringComparer.Ordinal))
        {
            // Events lacking localPort all fall into the empty-key group, which is discarded
            // rather than reported as one port.
            if (port.Key.Length == 0) continue;
            // Every accept counts, repeats from one remote included; with the defaults, 15 accepts
            // on one port give Medium and 30 give High.
            var count = port.Count();
            if (count < _medium) continue;
            var conf = count >= _high ? DetectionConfidence.High : DetectionConfidence.Medium;
            // The subject is prefixed with localport: to mark it as a port rather than a process.
            findings.Add(NetworkIdsRulePack.Make(RuleId, $"localport:{port.Key}", DetectionSeverity.Medium, conf, port.Take(12).ToList(), now(),
                $"received {count} inbound accept(s) on local port {port.Key} in the window (accept burst)."));
        }
        return findings;
    }
}

/// <summary>Aggregate connection-rate spike per process — high events/minute. Threshold-tunable.</summary>
public sealed class ConnectionRateSpikeRule : IDetectionRule
{
    private readonly int _medium, _high;
    public ConnectionRateSpikeRule(int mediumThreshold = 60, int highThreshold = 120) { _medium = mediumThreshold; _high = highThreshold; }

    public string RuleId => "network.connection-rate-spike";

    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        var findings = new List<Finding>();
        // Unlike the fan-out rule, no Kind filter applies, so inbound, outbound and any other
        // Network-source events for a subject all add to its count.
        foreach (var process in NetworkIdsRulePack.Network(evidence).GroupBy(i => i.Subject, StringComparer.Ordinal))
        {
            // This is the number of events the evidence engine currently holds, not divided by any
            // duration; with the defaults, 60 to 119 events give Medium and 120 or more give High.
            var count = process.Count();
            if (count < _medium) continue;
            var conf = count >= _high ? DetectionConfidence.High : DetectionConfidence.Medium;
            findings.Add(NetworkIdsRulePack.Make(RuleId, process.Key, DetectionSeverity.Medium, conf, process.Take(12).ToList(), now(),
                $"made {count} connection(s) in the window (connection-rate spike)."));
        }
        return findings;
    }
}
