/*
 * FakeScanEngine reports a path carrying its threat marker as a Trojan with its fixed confidence
 * and any other path as clean, and the activation gate leaves it out when dev engines are
 * excluded.
 */
using LanteLin.Contracts;
using LanteLin.Engines.Abstractions;
using LanteLin.Engines.Fake;

namespace LanteLin.Tests.Contracts;

public class FakeScanEngineTests
{
    [Fact]
    public async Task Threat_marker_gives_threat_verdict_else_clean_and_dev_gate_drops_it()
    {
        var engine = new FakeScanEngine();

        var hit = await engine.ScanForVerdictAsync("/tmp/sample_THREAT.bin", CancellationToken.None);
        var clean = await engine.ScanForVerdictAsync("/tmp/sample.bin", CancellationToken.None);

        Assert.Equal(EngineOutcome.Threat, hit.Outcome);
        Assert.Equal(ThreatCategory.Trojan, hit.Category);
        Assert.Equal(FakeScanEngine.FakeConfidence, hit.Confidence);
        Assert.Equal(EngineOutcome.Clean, clean.Outcome);
        // With dev engines excluded, the fake engine is filtered away and no engine remains.
        Assert.Empty(EngineActivationGate.SelectActiveEngines(new IScanEngine[] { engine }, includeDevEngines: false));
    }
}
