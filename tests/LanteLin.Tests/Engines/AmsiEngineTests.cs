using LanteLin.Engines.Abstractions;
using LanteLin.Engines.Amsi;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Engines;

public sealed class AmsiEngineTests
{
    [Fact]
    public async Task Without_amsi_the_scanner_reports_unavailable_and_the_engine_answers_unavailable()
    {
        // On Windows the test returns early and asserts nothing.
        if (OperatingSystem.IsWindows()) return;   // amsi.dll exists only on Windows
        using var dir = new ScratchFolder();
        var scanner = new WindowsAmsiScanner("LanteLin");
        var engine = new AmsiVerdictScanEngine(scanner, 1048576L);

        var verdict = await engine.ScanForVerdictAsync(dir.File("a.ps1", "Write-Host hi"), CancellationToken.None);

        Assert.Equal(AmsiState.Unavailable, scanner.Health.State);
        // A missing scanner maps to Unavailable, not Error.
        Assert.Equal(EngineOutcome.Unavailable, verdict.Outcome);
    }
}
