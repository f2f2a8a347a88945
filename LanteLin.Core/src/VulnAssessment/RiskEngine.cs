using LanteLin.Contracts;

namespace LanteLin.Core.VulnAssessment;

/// <summary>Overall risk of an assessment.</summary>
public sealed record RiskSummary(int Score, string Level);

/// <summary>
/// Scores a set of findings 0–100 (higher is riskier): High 25, Medium 10, Low 3 points each,
/// doubled for a known-exploited CVE, capped at 100. Levels: 0 None, below 25 Low, below 50 Medium,
/// below 75 High, otherwise Critical; any known-exploited finding makes the level at least High.
/// Pure and deterministic.
/// </summary>
public sealed class RiskEngine
{
    public RiskSummary Assess(IReadOnlyList<VulnerabilityFinding> findings)
    {
        ArgumentNullException.ThrowIfNull(findings);
        var points = 0;
        foreach (var f in findings)
        {
            var weight = f.Severity switch
            {
                VulnFindingSeverity.High => 25,
                VulnFindingSeverity.Medium => 10,
                _ => 3,
            };
            points += f.KnownExploited ? weight * 2 : weight;
        }

        var score = Math.Min(points, 100);
        var level = score == 0 ? "None" : score < 25 ? "Low" : score < 50 ? "Medium" : score < 75 ? "High" : "Critical";
        if (findings.Any(f => f.KnownExploited) && level is "None" or "Low" or "Medium") level = "High";
        return new RiskSummary(score, level);
    }
}
