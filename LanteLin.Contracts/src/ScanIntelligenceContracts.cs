using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// The detection analytics the Intelligence and Overview pages chart.
/// </summary>
/// <param name="TotalDetections">Total detections across the whole history.</param>
/// <param name="TopThreats">Detections grouped by threat name.</param>
/// <param name="TopPaths">Detections grouped by file directory.</param>
/// <param name="ByCategory">Detections grouped by threat category.</param>
/// <param name="EngineContribution">Detections grouped by the engine that raised them.</param>
/// <param name="Trend">Detection counts per period.</param>
/// <param name="Note">A plain-language caveat the UI shows alongside the numbers.</param>
public sealed record ScanIntelligenceDto(
    int TotalDetections,
    IReadOnlyList<ThreatCountDto> TopThreats,
    IReadOnlyList<ThreatCountDto> TopPaths,
    IReadOnlyList<ThreatCountDto> ByCategory,
    IReadOnlyList<ThreatCountDto> EngineContribution,
    IReadOnlyList<TrendPointDto> Trend,
    string Note);

/// <summary>
/// Request for the detection intelligence snapshot.
/// </summary>
public sealed record GetScanIntelligenceRequest;

/// <summary>
/// Response carrying the intelligence snapshot.
/// </summary>
/// <param name="Intelligence">The detection analytics.</param>
public sealed record GetScanIntelligenceResponse(ScanIntelligenceDto Intelligence);
