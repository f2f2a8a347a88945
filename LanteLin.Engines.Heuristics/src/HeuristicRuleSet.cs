namespace LanteLin.Engines.Heuristics;

/// <summary>
/// Rule order sets the order of signals in the resulting score.
/// </summary>
public sealed record HeuristicRuleSet(
    IReadOnlyList<HeuristicRule> Rules,
    DateTimeOffset LoadedAtUtc)
{
    /// <summary>How many rules are active.</summary>
    public int EnabledCount => Rules.Count(r => r.Enabled);
}
