using System;

namespace LanteLin.Core.Scanning;

/// <summary>
/// Scan orchestration tuning.
/// </summary>
/// <param name="PerFileDelay">Optional delay between processed files.</param>
/// <param name="Timeout">
/// Hard overall timeout for a scan pass. The scan is cancelled by elapsed time rather than by
/// progress <em>percentages</em> — which are undecidable for a streaming pipeline (the final engine
/// count is unknown until discovery completes).
/// </param>
public sealed record ScanOrchestratorOptions(TimeSpan PerFileDelay, TimeSpan Timeout)
{
    /// <summary>
    /// Defaults: a 50 ms pause before each discovered file is queued, and a five-minute cap on a
    /// whole scan pass, measured from the start of the run.
    /// </summary>
    public static ScanOrchestratorOptions Default { get; } =
        new(PerFileDelay: TimeSpan.FromMilliseconds(50), Timeout: TimeSpan.FromMinutes(5));
}
