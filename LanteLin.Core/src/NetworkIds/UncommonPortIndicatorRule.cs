using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.NetworkIds;

/// <summary>
/// An outbound connection to a port outside the common well-known set, reaching several times. Advisory only,
/// low severity — the well-known "common" list is a platform convention (the legitimate anomaly-core posture),
/// and a non-standard port is a heuristic indicator, not proof of malice.
/// </summary>
public sealed class UncommonPortIndicatorRule : IDetectionRule
{
    // Platform convention: the ports considered routine/benign for outbound traffic (heuristic, not a judgement).
    private static readonly HashSet<int> Benign = new() { 80, 443, 53, 22, 25, 110, 143, 465, 587, 993, 995, 123, 3478, 8080, 8443 };
    private readonly int _minCount;

    public UncommonPortIndicatorRule(int minCount = 5) => _minCount = minCount;

    public string RuleId => "network.uncommon-port";

    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        var findings = new List<Finding>();
        foreach (var port in NetworkIdsRulePack.Network(evidence).Where(i => i.Kind == "Connection.Outbound")
                     .GroupBy(i => NetworkIdsRulePack.Attr(i, "remotePort"), StringComparer.Ordinal))
        {
            // A missing or non-numeric remotePort fails TryParse and is skipped, as is any port in
            // the common set.
            if (!int.TryParse(port.Key, out var p) || Benign.Contains(p)) continue;
            var count = port.Count();
            if (count < _minCount) continue;
            // The subject is the port alone, so connections from different processes to the same
            // port are pooled into one finding.
            findings.Add(NetworkIdsRulePack.Make(RuleId, $"port:{p}", DetectionSeverity.Low, DetectionConfidence.Low, port.Take(12).ToList(), now(),
                $"{count} outbound connection(s) to uncommon port {p} (advisory indicator)."));
        }
        return findings;
    }
}
