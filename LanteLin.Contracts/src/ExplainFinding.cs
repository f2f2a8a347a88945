namespace LanteLin.Contracts;

/// <summary>
/// Evidence envelope primitives. One item of evidence from a source, about a
/// subject, with a timestamp, a confidence and its attributes.
/// </summary>
public sealed record EvidenceItem(
    string EvidenceId,
    string Source,
    string Kind,
    string Subject,
    DateTimeOffset TimestampUtc,
    DetectionConfidence Confidence,
    IReadOnlyDictionary<string, string> Attributes);

/// <summary>
/// One finding over one or more evidence items, with its category, severity,
/// confidence, recommendation and explanation.
/// </summary>
public sealed record Finding(
    string FindingId,
    string Category,
    DetectionSeverity Severity,
    DetectionConfidence Confidence,
    IReadOnlyList<EvidenceItem> Evidence,
    string Recommendation,
    DateTimeOffset TimestampUtc,
    string Explanation);
