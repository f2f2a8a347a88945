/*
 * Holds the current findings keyed by finding id, compared ordinally; merging a finding whose id
 * already exists replaces the earlier one.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Detection;

/// <summary>Current findings, replace-merged by <see cref="Finding.FindingId"/>.</summary>
public sealed class FindingEngine
{
    private readonly Dictionary<string, Finding> _findings = new(StringComparer.Ordinal);

    public void Merge(IEnumerable<Finding> findings)
    {
        foreach (var f in findings) _findings[f.FindingId] = f;
    }

    /// <summary>
    /// Returns a new list, in no guaranteed order.
    /// </summary>
    public IReadOnlyList<Finding> Current() => _findings.Values.ToList();
}
