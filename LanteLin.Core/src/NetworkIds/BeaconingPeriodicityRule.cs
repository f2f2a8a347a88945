using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.NetworkIds;

/// <summary>
/// Beaconing-like periodicity: a process repeatedly connecting (outbound) to the SAME remote endpoint at a
/// near-regular interval (low coefficient of variation across inter-event gaps). A heuristic indicator only —
/// periodic connections can be benign keep-alives/telemetry (e.g. update checks), so it is overridable; a low
/// periodicity bar keeps it to genuinely regular cadences.
/// </summary>
public sealed class BeaconingPeriodicityRule : IDetectionRule
{
    private readonly int _minRepeats;
    private readonly double _maxCoV, _minMeanSeconds;

    public BeaconingPeriodicityRule(int minRepeats = 6, double maxCoefficientOfVariation = 0.25, double minMeanSeconds = 2)
    { _minRepeats = minRepeats; _maxCoV = maxCoefficientOfVariation; _minMeanSeconds = minMeanSeconds; }

    public string RuleId => "network.beaconing-periodicity";

    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        var findings = new List<Finding>();
        // Group by process + remote endpoint (outbound only) so the interval is between repeats to the same target.
        foreach (var g in NetworkIdsRulePack.Network(evidence).Where(i => i.Kind == "Connection.Outbound")
                     .GroupBy(i => i.Subject + "|" + NetworkIdsRulePack.Attr(i, "remote"), StringComparer.Ordinal))
        {
            // Timestamps are sorted first so each gap is non-negative regardless of the order in
            // which evidence was recorded.
            var times = g.Select(i => i.TimestampUtc).OrderBy(t => t).ToList();
            // Needs at least minRepeats events, which gives minRepeats-1 gaps. The default of 6
            // yields 5 gaps; a minRepeats below 2 would leave no gaps to average.
            if (times.Count < _minRepeats) continue;

            var deltas = new List<double>(times.Count - 1);
            for (var i = 1; i < times.Count; i++) deltas.Add((times[i] - times[i - 1]).TotalSeconds);

            var mean = deltas.Average();
            // This check also keeps mean above zero before it is used as the divisor for cov.
            if (mean < _minMeanSeconds) continue; // bursty fan-out is the scan rule's job, not a periodic beacon
            // Population standard deviation over mean. For example, gaps of 60, 60, 66 and 54
            // seconds give a mean of 60, an sd of about 4.24 and a cov of about 0.07.
            var cov = Math.Sqrt(deltas.Average(d => (d - mean) * (d - mean))) / mean;
            if (cov > _maxCoV) continue; // not regular enough to call periodic

            // A cov at or below half the maximum counts as High, so with the default 0.25 a cov of
            // 0.125 or less is High.
            var conf = cov <= _maxCoV / 2 ? DetectionConfidence.High : DetectionConfidence.Medium;
            findings.Add(NetworkIdsRulePack.Make(RuleId, g.Key, DetectionSeverity.Medium, conf, g.Take(12).ToList(), now(),
                $"{times.Count} connect(s) to the same remote at a near-regular interval (~{mean:F0}s, variation {cov:F2}) — beaconing-like."));
        }
        return findings;
    }
}
