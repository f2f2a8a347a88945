using System;
using System.Collections.Generic;
using LanteLin.Contracts;

namespace LanteLin.Core.Baseline;

/// <summary>
/// Pure baseline-score arithmetic — no I/O, no evidence (MVP D7 / §7.2), so it is
/// deterministically testable: Pass = 1.0, Warning = 0.5, Fail = 0.0 over the checks
/// that were actually considered (those with a definitive result); Unknown checks are
/// excluded and reported as a completeness caveat. score = round(100 × sum / considered).
/// </summary>
public static class BaselineScore
{
    /// <summary>
    /// Results are matched by exact, case-sensitive string; any other value, including "Unknown",
    /// is left out of the score. With 3 Pass, 2 Warning, 1 Fail the score is round(100 × 4 / 6) =
    /// 67.
    /// </summary>
    public static (int Score, string Rating) Compute(IReadOnlyList<BaselineCheckDto> checks)
    {
        int pass = 0, warn = 0, fail = 0;
        foreach (var c in checks)
        {
            switch (c.Result)
            {
                case "Pass": pass++; break;
                case "Warning": warn++; break;
                case "Fail": fail++; break;
                // "Unknown" is excluded from the score but still reported for completeness.
            }
        }

        int considered = pass + warn + fail;
        // An empty list or all-Unknown checks give 0, which never reaches the division; Rate then
        // reports "Unknown" rather than "Critical".
        int score = considered == 0
            ? 0
            : (int)Math.Round(100.0 * (pass + (0.5 * warn)) / considered);

        return (score, Rate(score, considered));
    }

    public static string Rate(int score, int considered)
    {
        // This is tested before the score bands, so a zero score with nothing considered is never
        // rated Critical.
        if (considered == 0)
        {
            return "Unknown";
        }

        return score switch
        {
            >= 90 => "Strong",
            >= 70 => "Adequate",
            >= 50 => "Weak",
            _ => "Critical",
        };
    }
}
