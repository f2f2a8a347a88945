using LanteLin.Contracts;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Engines.Fake;

/// <summary>
/// A deterministic, dev-only scan engine that reports a single hit for any file whose path
/// contains "_threat" and reports every other file as clean. Lets the pipeline be exercised
/// end-to-end without a real engine being installed.
/// </summary>
public sealed class FakeScanEngine : IScanEngine, IVerdictScanEngine, IDevOnlyScanEngine
{
    /// <summary>
    /// Fake confidence reported with every fake hit.
    /// </summary>
    public const int FakeConfidence = 90;

    /// <summary>
    /// Also stamped into every verdict as its engine id.
    /// </summary>
    public string Id => "fake";
    public string DisplayName => "Fake engine (pipeline test only)";
    public bool IsAvailable => true;

    /// <summary>Highest priority among engines.</summary>
    public int Priority => 1000;

    public Task<EngineScanResult> ScanFileAsync(string path, CancellationToken cancellationToken)
    {
        // Honours a cancellation requested before the call; the check is otherwise synchronous, so
        // this is the only point where it can throw.
        cancellationToken.ThrowIfCancellationRequested();
        // Match is ordinal and case-insensitive, so "X_THREAT.bin" is a hit; a null path throws
        // here.
        return Task.FromResult(path.Contains("_threat", StringComparison.OrdinalIgnoreCase)
            ? new EngineScanResult(true, ThreatCategory.Trojan, "Fake.Test.Threat")
            : new EngineScanResult(false, ThreatCategory.None, null));
    }

    /// <summary>
    /// Keep the "_threat" marker and ordinal ignore-case match identical to ScanFileAsync so both
    /// entry points agree on which files are hits.
    /// </summary>
    public Task<EngineVerdict> ScanForVerdictAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(path.Contains("_threat", StringComparison.OrdinalIgnoreCase)
            ? new EngineVerdict(Id, EngineOutcome.ThreatFound, ThreatCategory.Trojan, "Fake.Test.Threat", FakeConfidence, null, "fake match", 0)
            : new EngineVerdict(Id, EngineOutcome.Clean, ThreatCategory.None, null, 0, null, "fake clean", 0));
    }
}
