using LanteLin.Core.ActionCenter;

namespace LanteLin.Core.Remediation;

/// <summary>
/// Deterministic priority for a remediation candidate. Higher is more
/// urgent: severity rank dominates, then the source breaks ties.
/// No I/O.
/// </summary>
public static class RemediationPriority
{
    /// <summary>Some sources rank above others at equal severity.</summary>
    private static int SourceWeight(string source) => source switch
    {
        "Firewall" or "Baseline" or "System Security" => 5,
        "Privacy" or "Updates" => 3,
        "Device Health" => 2,
        _ => 1,
    };

    /// <summary>
    /// Severity is weighted by 100 and the source by at most 50, so one severity rank always
    /// outranks any source; example: rank 3 from Firewall scores 350, above rank 2 from anywhere at
    /// 250 or less.
    /// </summary>
    public static int Score(string severity, string source)
        => Severity.Rank(severity) * 100 + SourceWeight(source) * 10;
}
