namespace LanteLin.Engines.Heuristics;

/// <summary>
/// Weight is summed as given; Name and Description are not used in scoring.
/// </summary>
public sealed record HeuristicRule(
    string Id,
    string Name,
    HeuristicSignalKind Kind,  // which evaluator behaviour applies
    int    Weight,             // shifts the aggregate confidence score
    bool   Enabled,
    string? Description = null);
