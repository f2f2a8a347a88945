using System;
using System.Collections.Generic;
using System.Linq;

namespace LanteLin.Core.Tamper;

/// <summary>
/// Diffs two fingerprint snapshots into the tampering that occurred between them. The comparison
/// is <b>presence- and hash-keyed</b> rather than timestamp-keyed: an asset that reappears with
/// the same content reads as unchanged. Assets are matched by their Id, case-insensitively.
/// Pure, so a log consumer can reproduce the exact sequence of changes from the two snapshots alone.
/// </summary>
public static class TamperDiff
{
    /// <summary>
    /// Returns changes in union order: baseline Ids first, then Ids only in current. A null entry
    /// in either list throws, since the grouping reads its Id.
    /// </summary>
    public static IReadOnlyList<TamperChange> Compare(
        IReadOnlyList<TamperAssetFingerprint> baseline,
        IReadOnlyList<TamperAssetFingerprint> current)
    {
        System.ArgumentNullException.ThrowIfNull(baseline);
        System.ArgumentNullException.ThrowIfNull(current);

        // GroupBy rather than ToDictionary, so a snapshot that carries a duplicate Id (a misbuilt
        // catalogue) still diffs rather than throwing on a key collision.
        var before = baseline.GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var after = current.GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var changes = new List<TamperChange>();
        // Union with the same comparer, so "A" and "a" across the two snapshots are one asset, not
        // a Removed plus an Added.
        foreach (string id in before.Keys.Union(after.Keys, StringComparer.OrdinalIgnoreCase))
        {
            before.TryGetValue(id, out var b);
            after.TryGetValue(id, out var c);
            // An asset missing from a snapshot and one listed with Exists=false are treated alike,
            // so either way a reappearance reads as Added.
            bool wasPresent = b?.Exists ?? false;
            bool isPresent = c?.Exists ?? false;

            // The path and category come from the current fingerprint when there is one, and
            // from the baseline otherwise.
            var where = c ?? b!;

            // When both sides are absent, b may be null and c may be null, but no branch below
            // runs, so the null-forgiving reads are never reached.
            if (wasPresent && !isPresent)
            {
                changes.Add(new TamperChange(TamperChangeType.Removed, id, where.Path, where.Category, b!.Sha256, null));
            }
            else if (!wasPresent && isPresent)
            {
                changes.Add(new TamperChange(TamperChangeType.Added, id, where.Path, where.Category, null, c!.Sha256));
            }
            else if (wasPresent && isPresent && !string.Equals(b!.Sha256, c!.Sha256, System.StringComparison.OrdinalIgnoreCase))
            {
                changes.Add(new TamperChange(TamperChangeType.Modified, id, where.Path, where.Category, b.Sha256, c.Sha256));
            }
            // Present-and-equal and absent-in-both are no change.
        }

        return changes;
    }
}
