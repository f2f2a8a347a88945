/*
 * Lazily walks the evidence grouped by subject and turns each CloudReputation item with a
 * Malicious or Suspicious kind into a finding, High or Medium severity, recommending
 * investigation. Items from other sources or with other kinds yield nothing, so the rule only
 * surfaces adverse cloud verdicts.
 */
using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.CloudIntelligence;

/// <summary>
/// Surfaces a Malicious (High) or Suspicious (Medium) cloud hash verdict as a finding that recommends
/// investigation. The verdict is advisory — the rule never blocks or acts on its own.
/// </summary>
public sealed class CloudReputationRule : IDetectionRule
{
    public string RuleId => "cloud.reputation-adverse";

    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        foreach (var (subject, items) in evidence.BySubject())
        {
            foreach (var item in items)
            {
                if (item.Source != "CloudReputation") continue;
                // Kind is the string the evidence source builds as "Reputation.{Verdict}"; any
                // other verdict maps to null and is skipped below.
                var severity = item.Kind switch
                {
                    "Reputation.Malicious" => (DetectionSeverity?)DetectionSeverity.High,
                    "Reputation.Suspicious" => DetectionSeverity.Medium,
                    _ => null
                };
                if (severity is null) continue;

                // A missing provider or verdict attribute leaves null, which the explanation
                // prints as "?".
                item.Attributes.TryGetValue("provider", out var provider);
                item.Attributes.TryGetValue("verdict", out var verdict);
                // The finding's time comes from the injected clock, not from the evidence item's
                // own timestamp.
                yield return new Finding(
                    FindingId: $"{RuleId}:{subject}",
                    Category: "CloudReputation",
                    Severity: severity.Value,
                    Confidence: item.Confidence,
                    Evidence: new[] { item },
                    Recommendation: "Investigate",
                    TimestampUtc: now(),
                    Explanation: $"Why? Cloud reputation provider '{provider ?? "?"}' reported {verdict ?? "?"} for {subject}. "
                               + $"This ENRICHES local detection — it is advisory and never a standalone verdict. "
                               + $"Confidence: {item.Confidence}. Recommended action: Investigate.");
            }
        }
    }

    public static IReadOnlyList<IDetectionRule> Rules() => new IDetectionRule[] { new CloudReputationRule() };
}
