/*
 * Immutable snapshot of enumerator counters; FilesSkippedTooLarge defaults to zero so
 * five-argument constructions still work, and Empty is one shared all-zero instance.
 */
namespace LanteLin.Core.Scanning;

/// <summary>
/// Snapshot of <see cref="ScanTargetEnumerator"/> work counters.
/// </summary>
public sealed record ScanEnumerationStats(
    long FilesEnumerated,
    long DirectoriesVisited,
    long DirectoriesSkipped,
    long AccessDeniedCount,
    long ReparsePointsSkipped,
    long FilesSkippedTooLarge = 0)
{
    public static ScanEnumerationStats Empty { get; } = new ScanEnumerationStats(0, 0, 0, 0, 0, 0);
}
