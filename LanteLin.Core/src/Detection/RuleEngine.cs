using LanteLin.Contracts;

namespace LanteLin.Core.Detection;

/// <summary>
/// A generic, evidence-correlation rule: it fires for a subject when evidence covering all of the
/// required kind prefixes is present for that subject (e.g. "unsigned image load" + "registry write"
/// by the same process ⇒ a Medium finding). The built-in detection framework is expressed entirely as rules like
/// these — confidence scales with how much of the combination is actually corroborated.
/// </summary>
public sealed class EvidenceCorrelationRule : IDetectionRule
{
    private readonly string[] _requiredKindPrefixes;
    private readonly string _why;

    public string RuleId { get; }
    public string Category { get; }
    public DetectionSeverity Severity { get; }

    public EvidenceCorrelationRule(string ruleId, string category, DetectionSeverity severity,
        string[] requiredKindPrefixes, string why)
    {
        RuleId = ruleId;
        Category = category;
        Severity = severity;
        _requiredKindPrefixes = requiredKindPrefixes;
        _why = why;
    }

    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        // Each subject is matched on its own, so kinds spread across two subjects never combine
        // into one finding.
        foreach (var (subject, items) in evidence.BySubject())
        {
            var matched = new List<EvidenceItem>();
            var allPresent = true;
            foreach (var prefix in _requiredKindPrefixes)
            {
                // Prefix match is ordinal and case-sensitive, and only the first hit per prefix is
                // kept, so duplicates add no confidence.
                var hit = items.FirstOrDefault(i => i.Kind.StartsWith(prefix, StringComparison.Ordinal));
                if (hit is null) { allPresent = false; break; }
                matched.Add(hit);
            }
            if (!allPresent) continue;

            // Confidence depends only on how many prefixes the rule requires, as every one must
            // match: a two-prefix rule always yields Medium.
            var confidence = matched.Count >= 3 ? DetectionConfidence.High
                : matched.Count == 2 ? DetectionConfidence.Medium : DetectionConfidence.Low;
            yield return new Finding(
                FindingId: RuleId + ":" + subject,
                Category: Category,
                Severity: Severity,
                Confidence: confidence,
                Evidence: matched,
                Recommendation: "Investigate",
                TimestampUtc: now(),
                Explanation: Explain(subject, matched, confidence));
        }
    }

    private string Explain(string subject, IReadOnlyList<EvidenceItem> matched, DetectionConfidence confidence)
    {
        var chain = string.Join("; ", matched.Select((m, i) => $"{i + 1}) {m.Kind} ({m.Subject})"));
        return $"Why? Because rule '{RuleId}' ({_why}) matched for {subject}. Evidence: {chain}. " +
               $"Confidence: {confidence}. Recommended action: Investigate.";
    }
}

/// <summary>Runs detection rules over the current evidence. A throwing rule is isolated (does not break the others).</summary>
public sealed class RuleEngine
{
    private readonly IReadOnlyList<IDetectionRule> _rules;

    public RuleEngine(IEnumerable<IDetectionRule> rules) => _rules = rules.ToList();

    public int RuleCount => _rules.Count;

    public IReadOnlyList<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        var findings = new List<Finding>();
        foreach (var rule in _rules)
        {
            // Evaluate is an iterator, so AddRange runs it here inside the try; a rule that throws
            // midway loses all its findings from this pass.
            try { findings.AddRange(rule.Evaluate(evidence, now)); }
            catch { /* a faulty rule must not take down detection */ }
        }
        return findings;
    }
}
