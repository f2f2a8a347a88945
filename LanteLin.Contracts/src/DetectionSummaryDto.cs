namespace LanteLin.Contracts;

/// <summary>
/// Aggregate counts over the current evidence set plus finding statistics,
/// with a summary text and a disclaimer.
/// </summary>
public sealed record DetectionSummaryDto(
    bool Active,
    int EvidenceCount,
    int SuppressedCount,
    int RuleCount,
    int FindingCount,
    string Summary,
    string Disclaimer);
