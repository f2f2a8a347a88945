using LanteLin.Contracts;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Core.Scanning;

/// <summary>
/// Folds a set of <see cref="EngineVerdict"/>s for one file into a single <see cref="MergedVerdict"/>.
/// </summary>
/// <remarks>
/// <para>Decision order:</para>
/// <list type="number">
/// <item><description>
/// Any <see cref="EngineOutcome.Blocked"/> verdict at or above <see cref="BlockThreshold"/> yields
/// <c>Outcome = Blocked</c>. The lead verdict's confidence is raised by <see cref="ConsensusBoost"/> for
/// every other such verdict reported by a different engine, capped at <c>100</c>.
/// </description></item>
/// <item><description>
/// Otherwise, any <see cref="EngineOutcome.Blocked"/> verdict at or above <see cref="SuspiciousMin"/> but
/// below <see cref="BlockThreshold"/>, or <see cref="EngineOutcome.Suspicious"/> verdict at or above
/// <see cref="SuspiciousMin"/>, yields <c>Outcome = Suspicious</c> with the lead verdict's own confidence.
/// </description></item>
/// <item><description>
/// Otherwise, if any engine reported <see cref="EngineOutcome.Clean"/>, the merge is <c>Clean</c>.
/// </description></item>
/// <item><description>
/// Otherwise <see cref="EngineOutcome.Unavailable"/> if any engine reported it; else
/// <see cref="EngineOutcome.Timeout"/> if any engine reported it; else
/// <see cref="EngineOutcome.NotApplicable"/> if any engine reported it; else
/// <see cref="EngineOutcome.Unavailable"/> as the fallback.
/// </description></item>
/// </list>
/// <para>
/// Within rules 1 and 2 candidates are ranked by confidence (highest first), then by engine priority value
/// (lowest first; engines absent from the priority map last), then by engine identifier ordinal.
/// </para>
/// </remarks>
public static class VerdictMerge
{
    /// <summary>
    /// The confidence below which a <see cref="EngineOutcome.Blocked"/> or
    /// <see cref="EngineOutcome.Suspicious"/> report is not surfaced as a finding.
    /// </summary>
    public const int SuspiciousMin = 20;

    /// <summary>
    /// The confidence at or above which a <see cref="EngineOutcome.Blocked"/> verdict blocks the file;
    /// below it a finding at or above <see cref="SuspiciousMin"/> is only <see cref="EngineOutcome.Suspicious"/>.
    /// </summary>
    public const int BlockThreshold = 75;

    /// <summary>
    /// Per-corroborating-engine raise applied to the lead <see cref="EngineOutcome.Blocked"/> verdict's own
    /// confidence when more than one engine reported a confident <see cref="EngineOutcome.Blocked"/> for the
    /// file, capped at <c>100</c>.
    /// </summary>
    public const int ConsensusBoost = 5;

    /// <summary>
    /// Folds <paramref name="verdicts"/> into one <see cref="MergedVerdict"/> for a single file — see the
    /// class remarks for the decision order. Both parameters are required (an <see cref="ArgumentNullException"/>
    /// on <see langword="null"/>); an empty <paramref name="verdicts"/> list yields
    /// <see cref="EngineOutcome.Unavailable"/>.
    /// </summary>
    /// <param name="verdicts">The per-engine verdicts for one file, in any order. Not mutated.</param>
    /// <param name="priorities">
    /// Engine priority values — a lower value ranks first among verdicts of equal confidence; engines absent
    /// from this map rank last and still participate.
    /// </param>
    public static MergedVerdict Merge(IReadOnlyList<EngineVerdict> verdicts, IReadOnlyDictionary<string, int> priorities)
    {
        // An empty list is accepted and falls through every rule to the final Unavailable
        // fallback.
        ArgumentNullException.ThrowIfNull(verdicts);
        ArgumentNullException.ThrowIfNull(priorities);

        // Rank candidates by Confidence descending, then priority, then EngineId ordinal. Engines absent from
        // the priorities map sort last (int.MaxValue).
        int Rank(EngineVerdict v) =>
            priorities.TryGetValue(v.EngineId, out var p) ? p : int.MaxValue;

        // Rule 1: a confident Blocked verdict blocks the file; corroborating engines raise its confidence.
        var blockedCandidates = verdicts
            .Where(v => v.Outcome == EngineOutcome.Blocked && v.Confidence >= BlockThreshold)
            .OrderByDescending(v => v.Confidence)
            .ThenBy(Rank)
            .ThenBy(v => v.EngineId, StringComparer.Ordinal)
            .ToList();

        // Rule 1 returns before rule 2 is evaluated, so a lower-confidence Suspicious finding
        // never overrides or lowers a confident block.
        if (blockedCandidates.Count > 0)
        {
            // Sorting puts the highest confidence first, so the lead's confidence is the floor the
            // boost is added to; ties fall to the lowest priority value, then ordinal engine id,
            // keeping the result stable regardless of input order.
            var leadVerdict = blockedCandidates[0];
            // Counts entries, not distinct engines: two confident blocks from one other engine
            // both add a boost, while duplicates of the lead's own engine add nothing.
            var corroboratingEngines = blockedCandidates.Count(v => !string.Equals(v.EngineId, leadVerdict.EngineId, StringComparison.Ordinal));
            // Worked example: lead at 80 with three other engines also blocking at or above 75
            // gives 80 + 5 * 3 = 95; a lead at 90 with three others gives 105, capped to 100.
            var raisedConfidence = Math.Min(100, leadVerdict.Confidence + (ConsensusBoost * corroboratingEngines));
            return new MergedVerdict(EngineOutcome.Blocked, leadVerdict.Category, leadVerdict.ThreatName, raisedConfidence, leadVerdict.EngineId);
        }

        // Rule 2: any other finding at or above SuspiciousMin is reported as Suspicious (rule 1 has
        // already taken every Blocked verdict at or above BlockThreshold).
        var suspiciousCandidates = verdicts
            .Where(v => v.Outcome is EngineOutcome.Blocked or EngineOutcome.Suspicious
                        && v.Confidence >= SuspiciousMin)
            .OrderByDescending(v => v.Confidence)
            .ThenBy(Rank)
            .ThenBy(v => v.EngineId, StringComparer.Ordinal)
            .ToList();

        // A Blocked verdict below the threshold lands here too, so a weak block is reported only
        // as Suspicious, with no consensus boost.
        if (suspiciousCandidates.Count > 0)
        {
            // Confidence passes through unchanged; it is at least 20 by construction of the filter
            // above.
            var lead = suspiciousCandidates[0];
            return new MergedVerdict(EngineOutcome.Suspicious, lead.Category, lead.ThreatName, lead.Confidence, lead.EngineId);
        }

        // Rule 3: with no finding, any Clean verdict makes the file clean.
        if (verdicts.Any(v => v.Outcome == EngineOutcome.Clean))
        {
            // A single Clean verdict is enough, even when other engines were unavailable or timed
            // out; findings below 20 are ignored and do not stop a Clean result.
            return new MergedVerdict(EngineOutcome.Clean, ThreatCategory.Unknown, null, 0, null);
        }

        // Rule 4: otherwise the most telling reason no engine could decide.
        return new MergedVerdict(
            verdicts.Any(v => v.Outcome == EngineOutcome.Unavailable)
                ? EngineOutcome.Unavailable
                : verdicts.Any(v => v.Outcome == EngineOutcome.Timeout)
                    ? EngineOutcome.Timeout
                    : verdicts.Any(v => v.Outcome == EngineOutcome.NotApplicable)
                        ? EngineOutcome.NotApplicable
                        : EngineOutcome.Unavailable,
            ThreatCategory.Unknown,
            null,
            0,
            null);
    }

    /// <summary>
    /// <see langword="true"/> for outcomes that represent a conclusive per-file result —
    /// <see cref="EngineOutcome.Clean"/>, <see cref="EngineOutcome.Suspicious"/> or
    /// <see cref="EngineOutcome.Blocked"/> — as opposed to work that was not done.
    /// </summary>
    public static bool IsConclusive(EngineOutcome outcome) => outcome is EngineOutcome.Clean
        or EngineOutcome.Suspicious
        or EngineOutcome.Blocked;
}
