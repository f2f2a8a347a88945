using LanteLin.Contracts;

namespace LanteLin.Core.Scanning;

/// <summary>Discards snapshots. Use when callers don't care about per-tick status.</summary>
public sealed class NullScanProgressReporter : IScanProgressReporter
{
    /// <summary>
    /// One shared instance is enough because Report keeps no state.
    /// </summary>
    public static NullScanProgressReporter Instance { get; } = new();
    public void Report(ScanStatus status) { }
}
