/*
 * Emits one Finding for each evidence item whose source is DarkWeb, walking the evidence grouped
 * by subject. The breach name, date and data classes are read back from the item's attributes,
 * falling back to "?", "unknown" and an empty string when a key is absent. The comma-joined
 * classes are split and passed to BreachRiskAssessor to get the severity. Each finding holds that
 * one item as its evidence, keeps the item's confidence and recommends "Investigate".
 */
using System.Collections.Generic;
using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// Turns breach exposures from the dark-web evidence source into findings. Severity is inferred by
/// <see cref="BreachRiskAssessor"/> from the exposed data classes. Context only, never a remediation command.
/// </summary>
public sealed class BreachRiskRule : IDetectionRule
{
    public string RuleId => "darkweb.breach-exposure";

    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        foreach (var (subject, items) in evidence.BySubject())
        {
            foreach (var e in items)
            {
                // The source is compared as an exact, case-sensitive string.
                if (e.Source != "DarkWeb")
                {
                    continue;
                }

                var breach = e.Attributes.TryGetValue("breach", out var b) ? b : "?";
                var breachDate = e.Attributes.TryGetValue("breachDate", out var d) ? d : "unknown";
                var classes = e.Attributes.TryGetValue("dataClasses", out var c) ? c : string.Empty;
                // RemoveEmptyEntries with TrimEntries turns "Passwords, Email addresses" into two
                // classes, which the assessor rates High. An empty string gives no classes, which
                // rates Low.
                var severity = BreachRiskAssessor.Assess(classes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

                // The id joins the rule, subject and breach name, so two items with the same
                // subject and breach get the same FindingId. The timestamp comes from now(), not
                // from the evidence.
                yield return new Finding(
                    FindingId: $"{RuleId}:{subject}:{breach}",
                    Category: "DarkWeb",
                    Severity: severity,
                    Confidence: e.Confidence,
                    Evidence: new[] { e },
                    Recommendation: "Investigate",
                    TimestampUtc: now(),
                    Explanation:
                        $"Why? {subject} appears in breach '{breach}' ({breachDate}) exposing: {(string.IsNullOrEmpty(classes) ? "unknown data" : classes)}. " +
                        $"This is CONTEXT — it indicates credentials may be exposed; it is NOT a malware or system-compromise finding. " +
                        $"Recommended action: rotate the affected credentials and enable MFA. (Severity assessed by LanteLin.)");
            }
        }
    }

    public static IReadOnlyList<IDetectionRule> Rules() => new IDetectionRule[] { new BreachRiskRule() };
}
