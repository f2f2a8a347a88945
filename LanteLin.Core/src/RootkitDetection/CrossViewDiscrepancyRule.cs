using LanteLin.Contracts;
using LanteLin.Core.Detection;

namespace LanteLin.Core.RootkitDetection;

/// <summary>
/// Generic "present in view A but absent from view B" rule over <see cref="EvidenceItem.Subject"/>:
/// the shared core of every cross-view detection.
/// </summary>
public sealed class CrossViewDiscrepancyRule : IDetectionRule
{
    private readonly string _presentKind;
    private readonly string _missingKind;
    private readonly string _category;
    private readonly DetectionSeverity _severity;
    private readonly DetectionConfidence _confidence;
    private readonly string _description;
    private readonly Func<EvidenceItem, bool>? _confirm;

    public string RuleId { get; }

    public CrossViewDiscrepancyRule(string ruleId, string category, DetectionSeverity severity,
        DetectionConfidence confidence, string presentKind, string missingKind, string description,
        Func<EvidenceItem, bool>? confirm = null)
    {
        RuleId = ruleId;
        _category = category;
        _severity = severity;
        _confidence = confidence;
        _presentKind = presentKind;
        _missingKind = missingKind;
        _description = description;
        _confirm = confirm;
    }

    /// <summary>
    /// Yields lazily, so now() is read once per finding as enumeration proceeds, not once per call.
    /// </summary>
    public IEnumerable<Finding> Evaluate(EvidenceEngine evidence, Func<DateTimeOffset> now)
    {
        foreach (var (subject, items) in evidence.BySubject())
        {
            // Only the first item of the present kind is kept as evidence; duplicates of that kind
            // add nothing.
            EvidenceItem? present = items.FirstOrDefault(i => i.Kind == _presentKind);
            // A subject is reported only when the present view has it and no item of the missing
            // kind exists for it.
            if (present is null || items.Any(i => i.Kind == _missingKind))
                continue;
            // With a confirm callback, an unconfirmed subject is dropped, so the callback can only
            // suppress findings, never add them.
            if (_confirm is not null && !SafeConfirm(present))
                continue;

            yield return new Finding(
                FindingId: RuleId + ":" + subject,
                Category: _category,
                Severity: _severity,
                Confidence: _confidence,
                Evidence: new[] { present },
                Recommendation: "Investigate",
                TimestampUtc: now(),
                // Explanation chain — spelled out so an operator can tell a hidden
                // kernel↔user-mode discrepancy (corroborated) from a benign user-mode-only
                // artifact (e.g. an unused service template) without guessing.
                Explanation: $"Why? Because rule '{RuleId}': {subject} appears in the '{_presentKind}' view " +
                             $"but is absent from the '{_missingKind}' view ({_description}). " +
                             $"Confidence: {_confidence}. Recommended action: Investigate.");
        }
    }

    private bool SafeConfirm(EvidenceItem present)
    {
        // A throwing callback counts as unconfirmed, which suppresses the finding rather than
        // aborting the whole rule.
        try { return _confirm!(present); }
        catch { return false; }
    }
}
