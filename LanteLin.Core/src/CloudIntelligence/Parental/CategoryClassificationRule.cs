using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.CloudIntelligence.Parental;

/// <summary>
/// Surfaces each classified destination as a low-severity, advisory finding (which category it
/// falls in, and from which provider). It knows no policy and never blocks; blocking stays the
/// operator's explicit apply-block step.
/// </summary>
public sealed class CategoryClassificationRule : IDetectionRule
{
    public string RuleId => "parental.category-classification";

    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        foreach (var (subject, items) in evidence.BySubject())
        {
            foreach (var item in items)
            {
                if (item.Source != "Category") continue;
                item.Attributes.TryGetValue("category", out var category);
                item.Attributes.TryGetValue("provider", out var provider);
                yield return new Finding(
                    FindingId: $"{RuleId}:{subject}:{category}",
                    Category: "Parental",
                    Severity: DetectionSeverity.Low,
                    Confidence: item.Confidence,
                    Evidence: new[] { item },
                    Recommendation: "Review",
                    TimestampUtc: now(),
                    Explanation: $"Why? Categorization provider '{provider ?? "?"}' classified {subject} as '{category ?? "?"}'. "
                               + "This is context for the parental policy — advisory only, nothing is blocked by this finding. "
                               + $"Confidence: {item.Confidence}. Recommended action: Review.");
            }
        }
    }

    public static IReadOnlyList<IDetectionRule> Rules() => new IDetectionRule[] { new CategoryClassificationRule() };
}
