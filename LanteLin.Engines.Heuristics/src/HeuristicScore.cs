namespace LanteLin.Engines.Heuristics;

/// <summary>
/// One matched rule: its weight and the detail text its detector produced.
/// </summary>
public sealed record HeuristicSignal(
    string RuleId,
    HeuristicSignalKind Kind,
    int Weight,
    string Detail);

/// <summary>
/// Sum of the matched weights, its band, and the signals in rule order.
/// </summary>
public sealed record HeuristicScore(
    int Total,
    HeuristicConfidenceBand Band,
    IReadOnlyList<HeuristicSignal> Signals);
