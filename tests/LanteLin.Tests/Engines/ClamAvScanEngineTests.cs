using LanteLin.Engines.Abstractions;
using LanteLin.Engines.ClamAv;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Engines;

/// <summary>
/// One clamd process serves every test in the class through the fixture.
/// </summary>
public sealed class ClamAvScanEngineTests(ClamdFixture clamd) : IClassFixture<ClamdFixture>
{
    [Fact]
    public async Task Clamd_finds_the_signed_sample_and_passes_a_clean_file()
    {
        using var dir = new ScratchFolder();
        var engine = new ClamAvScanEngine(clamd.Configuration);

        var health = await engine.CheckHealthAsync(CancellationToken.None);
        var hit = await engine.ScanForVerdictAsync(dir.File("sample.txt", ClamdFixture.ThreatContent), CancellationToken.None);
        var clean = await engine.ScanForVerdictAsync(dir.File("clean.txt", "nothing to see here"), CancellationToken.None);

        Assert.True(engine.IsAvailable);
        Assert.StartsWith("ClamAV", health.Version);
        Assert.Equal(EngineOutcome.Threat, hit.Outcome);
        // StartsWith leaves room for a suffix clamd may add to the signature name.
        Assert.StartsWith(ClamdFixture.SignatureName, hit.ThreatName);
        Assert.Equal(EngineOutcome.Clean, clean.Outcome);
    }

    [Fact]
    public async Task An_unreachable_clamd_is_unavailable_not_a_throw()
    {
        using var dir = new ScratchFolder();
        // A port freed moments before, so normally nothing listens there.
        var engine = new ClamAvScanEngine(ClamdConfiguration.Default with { Port = ClamdFixture.FreeLoopbackPort() });

        var health = await engine.CheckHealthAsync(CancellationToken.None);
        var verdict = await engine.ScanForVerdictAsync(dir.File("a.txt", "x"), CancellationToken.None);

        Assert.Equal(ClamdConnectionState.Unavailable, health.State);
        Assert.Equal(EngineOutcome.Unavailable, verdict.Outcome);
        Assert.False(engine.IsAvailable);
    }

    [Fact]
    public async Task A_file_over_the_stream_limit_is_skipped_without_reaching_clamd()
    {
        using var dir = new ScratchFolder();
        // A 4-byte limit, far below the sample's length. The verdict must be Skipped, not a scan.
        var engine = new ClamAvScanEngine(clamd.Configuration with { MaxScanSizeBytes = 4 });

        var verdict = await engine.ScanForVerdictAsync(dir.File("big.txt", ClamdFixture.ThreatContent), CancellationToken.None);

        Assert.Equal(EngineOutcome.Skipped, verdict.Outcome);
    }
}
