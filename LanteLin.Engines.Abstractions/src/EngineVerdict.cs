/*
 * Per-engine scan verdict: outcome, confidence, optional severity, detail text and elapsed time in
 * milliseconds.
 */
using LanteLin.Contracts;

namespace LanteLin.Engines.Abstractions;

public sealed record EngineVerdict(
    string EngineId,
    EngineOutcome Outcome,
    ThreatCategory Category,
    string ThreatName,
    int Confidence,
    ThreatSeverity? Severity,
    string Detail,
    long DurationMs);
