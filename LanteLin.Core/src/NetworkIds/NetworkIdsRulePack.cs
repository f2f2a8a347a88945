using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.NetworkIds;

/// <summary>
/// Network IDS behaviours (N3) — the first IDS slice, over the local-host connection telemetry the
/// capability collects (outbound / inbound 5-tuples confirmed against the process). Advisory,
/// explainable findings — no packet capture, no payload inspection, and no blocking (Stage 16
/// foundation only).
/// </summary>
public static class NetworkIdsRulePack
{
    /// <summary>
    /// Every finding from this pack carries this category, so renaming it changes how downstream
    /// consumers group these findings.
    /// </summary>
    public const string Category = "NetworkIDS";

    public static IReadOnlyList<IDetectionRule> Rules() => Rules(NetworkIdsOptions.Default);

    public static IReadOnlyList<IDetectionRule> Rules(NetworkIdsOptions o)
        => new IDetectionRule[]
        {
            new ScanLikeFanOutRule(o.FanOutMedium, o.FanOutHigh),
            new InboundAcceptBurstRule(o.InboundMedium, o.InboundHigh),
            new ConnectionRateSpikeRule(o.RateMedium, o.RateHigh),
            new BeaconingPeriodicityRule(o.BeaconMinRepeats, o.BeaconMaxCoV, o.BeaconMinMeanSeconds),
            new UncommonPortIndicatorRule(o.UncommonPortMinCount),
        };

    /// <summary>
    /// Only items whose Source is exactly "Network" (ordinal, case-sensitive) reach the rules; any
    /// other source is ignored by every rule here.
    /// </summary>
    internal static IEnumerable<EvidenceItem> Network(EvidenceEngine ev)
        => ev.Current().Where(i => string.Equals(i.Source, "Network", StringComparison.Ordinal));

    /// <summary>
    /// A missing attribute reads as an empty string, so callers test Length or TryParse instead of
    /// checking for null.
    /// </summary>
    internal static string Attr(EvidenceItem i, string key) => i.Attributes.TryGetValue(key, out var v) ? v : string.Empty;

    /// <summary>
    /// The correlation id is rule id plus subject, so one rule firing twice for the same subject
    /// yields the same id.
    /// </summary>
    internal static Finding Make(string ruleId, string subject, DetectionSeverity severity,
        DetectionConfidence confidence, IReadOnlyList<EvidenceItem> evidence, DateTimeOffset now, string why)
        => new Finding(
            FindingId: $"{ruleId}:{subject}",
            Category: Category,
            Severity: severity,
            Confidence: confidence,
            Evidence: evidence,
            Recommendation: "Investigate",
            TimestampUtc: now,
            Explanation: $"Why? Rule '{ruleId}' matched for {subject}: {why} Confidence: {confidence}. Recommended action: Investigate (advisory — no block).");
}
