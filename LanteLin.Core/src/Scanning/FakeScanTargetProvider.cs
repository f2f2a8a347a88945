using LanteLin.Contracts;

namespace LanteLin.Core.Scanning;

/// <summary>
/// Test/demo <see cref="IScanTargetProvider"/> that yields deterministic
/// synthetic targets without touching the host filesystem.
/// The synthetic paths are intentionally <b>not</b> real on-disk paths.
/// Target counts are configurable per <see cref="ScanType"/>; every provider
/// call returns the same targets. One in five synthetic targets is marked
/// <c>_threat</c> so the fake threat path is also exercised end-to-end.
/// </summary>
public sealed class FakeScanTargetProvider : IScanTargetProvider {
    private readonly int _quickCount;
    private readonly int _fullCount;
    private readonly int _removableCount;
    private readonly int _customCount;

    /// <summary>
    /// Counts are not validated; zero or negative values yield no targets.
    /// </summary>
    public FakeScanTargetProvider(
        int quickCount = 20,
        int fullCount = 60,
        int removableCount = 15,
        int customCount = 12) {
        _quickCount = quickCount;
        _fullCount = fullCount;
        _removableCount = removableCount;
        _customCount = customCount;
    }

    /// <summary>
    /// Materializes <see cref="StreamTargetsAsync"/> into a list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetTargetsAsync(
        ScanRequest request,
        CancellationToken cancellationToken) {
        var targets = new List<string>();
        // Cancellation surfaces as an exception, so partial lists are never returned.
        await foreach (var target in StreamTargetsAsync(request, cancellationToken).ConfigureAwait(false))
            targets.Add(target);
        return targets;
    }

    /// <summary>
    /// Deterministic target stream: stable <c>{i:0000}</c>-indexed paths under
    /// a per-scan-type prefix, <c>_threat</c> for indexes divisible by five.
    /// </summary>
    public async IAsyncEnumerable<string> StreamTargetsAsync(
        ScanRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(request);

        // Custom scans use the request's own path as the prefix, so an empty path fails before any
        // target is yielded.
        var (prefix, count) = request.Type switch {
            ScanType.Quick => ("fake://quick", _quickCount),
            ScanType.Full => ("fake://full", _fullCount),
            ScanType.Removable => ("fake://removable", _removableCount),
            ScanType.Custom => (CustomPrefix(request.Path), _customCount),
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Type, "Unknown scan type."),
        };

        for (var i = 1; i <= count; i++) {
            // Checked before each item so a cancelled scan stops between targets.
            cancellationToken.ThrowIfCancellationRequested();
            var suffix = i % 5 == 0 ? "_threat" : string.Empty;
            yield return $"{prefix}/file_{i:0000}{suffix}.bin";
            await Task.Yield(); // keep the loop genuinely asynchronous
        }
    }

    /// <summary>
    /// Returns a custom scan's path off the request with trailing slashes and
    /// backslashes removed.
    /// </summary>
    private static string CustomPrefix(string? path) {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A custom path scan requires a non-empty path.", nameof(path));
        // Trimming prevents a doubled separator, so C:\data\ becomes C:\data/file_0001.bin.
        return path.TrimEnd('\\', '/');
    }
}
