/*
 * Checks how engine verdicts are merged and runs a custom scan end to end with the fake engine,
 * quarantine and a path exclusion. Each test gets a fresh instance of this class, so each has its
 * own scratch folder, which is disposed when the test ends.
 */
using LanteLin.Contracts;
using LanteLin.Core.Exclusions;
using LanteLin.Core.Quarantine;
using LanteLin.Core.Scanning;
using LanteLin.Engines.Abstractions;
using LanteLin.Engines.Fake;
using LanteLin.Tests.Core.Quarantine;

namespace LanteLin.Tests.Core.Scanning;

public sealed class ScanningTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Builds a Trojan verdict for one engine; a Clean outcome gets a null threat name, any other
    /// outcome gets "T." plus the engine id.
    /// </summary>
    private static EngineVerdict V(string engine, EngineOutcome outcome, int confidence) =>
        new(engine, outcome, ThreatCategory.Trojan, outcome == EngineOutcome.Clean ? null! : "T." + engine, confidence, null, "", 0);

    [Fact]
    public void Verdict_merge_blocks_confident_findings_and_otherwise_falls_back()
    {
        // Engine "a" has priority 1 and "b" has priority 2; the first case expects "a" as the lead
        // engine.
        var priorities = new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 };

        // Blocked at 80 merged with Threat at 76 is expected to become Threat at confidence 85,
        // led by "a".
        var blocked = VerdictMerge.Merge([V("a", EngineOutcome.Blocked, 80), V("b", EngineOutcome.Threat, 76)], priorities);
        Assert.Equal(EngineOutcome.Threat, blocked.Outcome);
        Assert.Equal(85, blocked.Confidence);
        Assert.Equal("a", blocked.LeadEngineId);

        // A Blocked finding at only 50 against a clean engine drops to Suspicious instead of
        // Threat.
        Assert.Equal(EngineOutcome.Suspicious, VerdictMerge.Merge([V("a", EngineOutcome.Blocked, 50), V("b", EngineOutcome.Clean, 0)], priorities).Outcome);
        Assert.Equal(EngineOutcome.Suspicious, VerdictMerge.Merge([V("a", EngineOutcome.Suspicious, 80), V("b", EngineOutcome.Clean, 0)], priorities).Outcome);
        // An unavailable engine doesn't block a clean result from the other engine.
        Assert.Equal(EngineOutcome.Clean, VerdictMerge.Merge([V("a", EngineOutcome.Unavailable, 0), V("b", EngineOutcome.Clean, 0)], priorities).Outcome);
        // When no engine produced a result, the merge reports Unavailable.
        Assert.Equal(EngineOutcome.Unavailable, VerdictMerge.Merge([V("a", EngineOutcome.Timeout, 0), V("b", EngineOutcome.Unavailable, 0)], priorities).Outcome);
    }

    [Fact]
    public async Task Custom_scan_quarantines_the_detected_file_and_skips_excluded_ones()
    {
        // Of the three files, only the first is expected to be detected; the second is placed
        // under the folder excluded below.
        string threat = _dir.File("target/eicar_threat.bin", "x");
        string excluded = _dir.File("target/keep/other_threat.bin", "y");
        _dir.File("target/clean.txt", "z");
        string root = Path.Combine(_dir.Path, "vault");
        var quarantine = QuarantineServiceTests.Create(root, autoQuarantine: true);
        // The handler and the service use the same JSON file, so the rule the handler adds is
        // visible to the service that filters scan targets.
        var exclusions = new ExclusionService(new JsonExclusionRepository(Path.Combine(_dir.Path, "excl.json")));
        var handler = new ExclusionCommandHandler(new JsonExclusionRepository(Path.Combine(_dir.Path, "excl.json")), exclusions,
            new FileExclusionAudit(Path.Combine(_dir.Path, "audit.jsonl")));
        // Excludes the whole target/keep folder, not only the one file in it.
        await handler.AddAsync(new AddExclusionRequest(ExclusionKind.Path, Path.GetDirectoryName(excluded)!, ExclusionReason.UserAccepted, ""), CancellationToken.None);
        var orchestrator = new ScanOrchestrator(new FileSystemScanTargetProvider(FileSystemScanOptions.Default, exclusions),
            new ScanEngineRegistry(new FakeScanEngine()), options: new ScanOrchestratorOptions(TimeSpan.Zero, TimeSpan.FromMinutes(1)),
            threatHandler: new QuarantineThreatHandler(quarantine), exclusions: exclusions);

        // The scan runs in the background and only a job id comes back, so its state has to be
        // polled.
        Guid job = await orchestrator.StartScanAsync(new ScanRequest(ScanType.Custom, Path.Combine(_dir.Path, "target")), CancellationToken.None);
        ScanStatus status;
        do
        {
            await Task.Delay(50);
            status = await orchestrator.GetStatusAsync(job, CancellationToken.None);
        } while (status.State is ScanState.Running or ScanState.Queued);

        // A single threat means the excluded file was skipped and the clean file wasn't counted.
        Assert.Equal(ScanState.Completed, status.State);
        Assert.Equal(1, status.ThreatsFound);
        Assert.False(File.Exists(threat));
        Assert.True(File.Exists(excluded));
        Assert.Equal(QuarantineStatus.Quarantined, Assert.Single(await quarantine.ListAsync(CancellationToken.None)).Status);
    }
}
