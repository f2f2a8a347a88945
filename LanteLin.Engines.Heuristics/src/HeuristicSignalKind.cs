namespace LanteLin.Engines.Heuristics;

/// <summary>
/// The behaviours the <see cref="HeuristicEvaluator"/> can detect; each rule names one.
/// </summary>
public enum HeuristicSignalKind
{
    DoubleExtension,
    ExecutableInTempOrDownloads,
    SuspiciousStartupLocation,
    SuspiciousScriptKeyword,
    HighEntropy,
}

/// <summary>
/// None when nothing (or a non-positive total) matched; Suspicious only when both the score and
/// the distinct-signal thresholds of <see cref="HeuristicConfiguration"/> are met.
/// </summary>
public enum HeuristicConfidenceBand
{
    None,
    Low,
    Suspicious,
}
