/*
 * Turns a drift count and per-path ACL statuses into a posture. Drift and writable paths each
 * become concern findings, unreadable paths become non-concern findings, and the status is the
 * worst class present.
 */
namespace LanteLin.Core.Tamper;

/// <summary>
/// Rolls ACL inspection results and detected drift into a <see cref="TamperPosture"/>.
/// Severity order of outcomes: a concern > an unknown check. Pure / deterministic.
/// </summary>
public static class TamperPostureEvaluator
{
    public static TamperPosture Evaluate(int driftCount, IReadOnlyList<(string Path, TamperAclStatus Status)> aclResults)
    {
        ArgumentNullException.ThrowIfNull(aclResults);

        var findings = new List<TamperPostureFinding>();

        // A zero or negative count adds no finding.
        if (driftCount > 0)
        {
            findings.Add(new TamperPostureFinding(
                "drift",
                $"Detected {driftCount} unauthorized change(s) to protected LanteLin assets.",
                IsConcern: true));
        }

        foreach (var (path, status) in aclResults)
        {
            // Any status other than these two, such as a clean result, adds no finding.
            switch (status)
            {
                case TamperAclStatus.WorldWritable:
                    findings.Add(new TamperPostureFinding(
                        "acl-writable:" + path,
                        $"'{path}' is writable by non-administrator accounts.",
                        IsConcern: true));
                    break;
                case TamperAclStatus.Unknown:
                    findings.Add(new TamperPostureFinding(
                        "acl-unknown:" + path,
                        $"Could not verify the permissions on '{path}'.",
                        IsConcern: false));
                    break;
            }
        }

        var anyConcern = findings.Any(f => f.IsConcern);
        var anyUnknown = aclResults.Any(a => a.Status == TamperAclStatus.Unknown);

        // Concerns outrank Unknown, which outranks Healthy. For example, no drift with one Unknown
        // path and one WorldWritable path gives Concerns with two findings.
        var status2 = anyConcern ? TamperPostureStatus.Concerns
            : anyUnknown ? TamperPostureStatus.Unknown
            : TamperPostureStatus.Healthy;

        return new TamperPosture(status2, findings);
    }
}
