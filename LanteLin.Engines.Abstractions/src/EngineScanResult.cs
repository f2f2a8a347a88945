/*
 * Carries one engine's basic scan answer: threat flag, category and name.
 */
using LanteLin.Contracts;

namespace LanteLin.Engines.Abstractions;

public sealed record EngineScanResult(
    bool IsThreat,
    ThreatCategory Category,
    string ThreatName);
