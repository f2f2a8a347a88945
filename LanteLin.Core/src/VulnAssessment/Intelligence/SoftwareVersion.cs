namespace LanteLin.Core.VulnAssessment.Intelligence;

/// <summary>
/// A parsed, comparable software version. Handles the shapes real products report:
/// "11.2.0.18849", "120.0.6099.199", "V7.10.47", "2023.8.2.26167", "23.11". Numeric
/// segments compare numerically (never lexically) with missing segments treated as 0,
/// so 1.2 == 1.2.0 and 120.0.6099.199 > 119.0.6045.200. Unparseable text is unknown,
/// not "equal to everything" — callers handle that explicitly.
/// </summary>
public sealed class SoftwareVersion : IComparable<SoftwareVersion>, IEquatable<SoftwareVersion>
{
    /// <summary>
    /// Empty has no segments, so it compares equal to any all-zero version such as "0" or "0.0". It
    /// is the failure value of TryParse and what VersionComparer uses for null.
    /// </summary>
    public static SoftwareVersion Empty { get; } = new(string.Empty, Array.Empty<long>());

    public string Original { get; }
    public IReadOnlyList<long> Segments { get; }

    private SoftwareVersion(string original, long[] segments)
    {
        Original = original;
        Segments = segments;
    }

    /// <summary>Parses a version string; false when no numeric segment is present.</summary>
    public static bool TryParse(string? text, out SoftwareVersion version)
    {
        // On failure the out value is Empty, never null.
        version = Empty;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();

        // Strip a leading "v"/"V" prefix (V7.10.47) only when followed by a digit.
        if (s.Length > 1 && (s[0] == 'v' || s[0] == 'V') && char.IsDigit(s[1])) s = s[1..];

        var segments = new List<long>();
        // Each piece keeps only its leading digits. "1.2-rc3" gives [1, 2] and "5a.7" gives [5,
        // 7].
        foreach (var raw in s.Split('.', '-', '+', '_', ' ', ','))
        {
            // Take the leading digit run of each segment; stop at the first non-numeric.
            int i = 0;
            while (i < raw.Length && char.IsDigit(raw[i])) i++;
            // Non-numeric pieces before the first number are skipped, so "Build 7.1" gives [7, 1].
            // After a number, such a piece ends parsing.
            if (i == 0)
            {
                // Pure non-numeric segment (e.g. a build tag "r1"): stop parsing here so
                // trailing garbage doesn't fabricate segments, but keep what we have.
                if (segments.Count > 0) break;
                continue;
            }
            // A digit run too large for a long ends parsing. If it is the first segment, TryParse
            // fails.
            if (!long.TryParse(raw.AsSpan(0, i), out var n)) break;
            segments.Add(n);
        }

        if (segments.Count == 0) return false;
        // Original keeps the trimmed input, including any "v" prefix, for display. Comparison uses
        // only Segments.
        version = new SoftwareVersion(text.Trim(), segments.ToArray());
        return true;
    }

    public int CompareTo(SoftwareVersion? other)
    {
        // A null version sorts below every version.
        if (other is null) return 1;
        // The shorter list is padded with zeros. 1.2 vs 1.2.0 gives 0, and 120.0.6099.199 vs
        // 119.0.6045.200 is decided by the first segment, 120 > 119.
        int count = Math.Max(Segments.Count, other.Segments.Count);
        for (int i = 0; i < count; i++)
        {
            long a = i < Segments.Count ? Segments[i] : 0;
            long b = i < other.Segments.Count ? other.Segments[i] : 0;
            if (a != b) return a < b ? -1 : 1;
        }
        return 0;
    }

    /// <summary>
    /// Equality is numeric, so "V7.10" equals "7.10.0" even though the two ToString() results
    /// differ.
    /// </summary>
    public bool Equals(SoftwareVersion? other) => other is not null && CompareTo(other) == 0;
    public override bool Equals(object? obj) => Equals(obj as SoftwareVersion);

    public override int GetHashCode()
    {
        // Trailing zeros are insignificant so 1.2 and 1.2.0 hash alike (consistent with equality).
        int length = Segments.Count;
        while (length > 0 && Segments[length - 1] == 0) length--;
        unchecked
        {
            int hash = 17;
            for (int i = 0; i < length; i++) hash = hash * 31 + Segments[i].GetHashCode();
            return hash;
        }
    }

    public override string ToString() => Original;

    /// <summary>
    /// These operators call CompareTo on the left operand, so a null left side throws. A null right
    /// side counts as lower.
    /// </summary>
    public static bool operator <(SoftwareVersion a, SoftwareVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(SoftwareVersion a, SoftwareVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(SoftwareVersion a, SoftwareVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(SoftwareVersion a, SoftwareVersion b) => a.CompareTo(b) >= 0;
}

/// <summary>
/// A version predicate (CPE version range) with inclusive/exclusive bounds;
/// Exact pins a single version.
/// </summary>
public sealed class VersionRange
{
    public SoftwareVersion? Exact { get; init; }
    public SoftwareVersion? StartIncluding { get; init; }
    public SoftwareVersion? StartExcluding { get; init; }
    public SoftwareVersion? EndIncluding { get; init; }
    public SoftwareVersion? EndExcluding { get; init; }

    /// <summary>True when at least one bound is present (otherwise the range is trivial).</summary>
    public bool HasBound => Exact is not null || StartIncluding is not null || StartExcluding is not null
                         || EndIncluding is not null || EndExcluding is not null;

    /// <summary>True when the version is inside this range.</summary>
    public bool Contains(SoftwareVersion version)
    {
        // A range with no bounds contains nothing, not everything.
        if (!HasBound) return false;
        // Exact takes precedence; any other bounds are ignored when it is set.
        if (Exact is not null) return version.CompareTo(Exact) == 0;
        // Bounds combine with AND. With StartIncluding 1.0 and EndExcluding 2.0, the versions 1.0
        // and 1.9.9 are inside, while 2 and 2.0.0 are outside.
        if (StartIncluding is not null && version < StartIncluding) return false;
        if (StartExcluding is not null && version <= StartExcluding) return false;
        if (EndIncluding is not null && version > EndIncluding) return false;
        if (EndExcluding is not null && version >= EndExcluding) return false;
        return true;
    }
}

/// <summary>Version ordering for collections (and a shared singleton comparer).</summary>
public sealed class VersionComparer : IComparer<SoftwareVersion>
{
    public static VersionComparer Instance { get; } = new();
    /// <summary>
    /// Null is treated as Empty, so null sorts equal to "0" and below "0.1".
    /// </summary>
    public int Compare(SoftwareVersion? x, SoftwareVersion? y) => (x ?? SoftwareVersion.Empty).CompareTo(y ?? SoftwareVersion.Empty);
}
