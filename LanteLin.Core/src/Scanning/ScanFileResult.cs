using LanteLin.Contracts;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Core.Scanning;

/// <summary>
/// Outcome of scanning a single file. <see cref="IsThreat"/> stays the single
/// action‑trigger; <see cref="Outcome"/> carries the engine outcome
/// (<see cref="EngineOutcome.Ok"/> by default).
/// </summary>
public sealed record ScanFileResult(
    string Path,
    bool IsThreat,
    ThreatCategory Category,
    string? ThreatName,
    EngineOutcome Outcome = EngineOutcome.Ok);
