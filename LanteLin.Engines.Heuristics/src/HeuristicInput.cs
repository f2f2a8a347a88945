namespace LanteLin.Engines.Heuristics;

/// <summary>
/// A single file's worth of heuristic evidence. TextContent is only populated
/// for script-like extensions (the adapter decides when to read it) and Entropy
/// is only populated when the underlying file was fully sampled.
/// </summary>
public sealed record HeuristicInput(
    string  FilePath,
    string? TextContent = null,
    double? Entropy     = null);
