using LanteLin.Engines.Abstractions;
using LanteLin.Engines.Heuristics;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Engines;

public sealed class HeuristicScanEngineTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task A_decoy_script_with_a_download_cradle_is_suspicious_and_a_plain_file_is_clean()
    {
        var engine = new HeuristicScanEngine();
        // The name carries a double extension and the content creates a WScript.Shell object.
        string lure = _dir.File("invoice.pdf.js", "var s = new ActiveXObject('WScript.Shell'); s.Run('calc');");
        string plain = _dir.File("notes.txt", "shopping list: milk, bread");

        var hit = await engine.ScanForVerdictAsync(lure, CancellationToken.None);
        var clean = await engine.ScanForVerdictAsync(plain, CancellationToken.None);

        Assert.Equal(EngineOutcome.Suspicious, hit.Outcome);
        // Advisory: the confidence stays below the merge's block threshold.
        Assert.InRange(hit.Confidence, 20, 74);
        Assert.Equal(EngineOutcome.Clean, clean.Outcome);
    }

    [Fact]
    public async Task A_file_over_the_inspect_limit_is_judged_by_its_path_alone()
    {
        // Only the double extension can fire: one signal stays Low, which the engine reports as Clean.
        var engine = new HeuristicScanEngine(HeuristicConfiguration.Default with { MaxInspectFileSizeBytes = 8 });
        // The content is longer than 8 bytes, so it is never read.
        string lure = _dir.File("invoice.pdf.js", "var s = new ActiveXObject('WScript.Shell');");

        var verdict = await engine.ScanForVerdictAsync(lure, CancellationToken.None);

        Assert.Equal(EngineOutcome.Clean, verdict.Outcome);
        // Detail still names the decoy signal even though the outcome is Clean.
        Assert.Contains("decoy", verdict.Detail);
    }

    [Fact]
    public async Task A_missing_file_is_an_error_verdict()
    {
        var verdict = await new HeuristicScanEngine().ScanForVerdictAsync(Path.Combine(_dir.Path, "gone.js"), CancellationToken.None);
        // A missing file is an Error, not Clean or Skipped.
        Assert.Equal(EngineOutcome.Error, verdict.Outcome);
    }

    [Fact]
    public void The_band_needs_both_the_score_and_enough_distinct_signals()
    {
        // 60 points from a single rule, which keeps the band Low.
        var strong = new HeuristicRule("one", "one", HeuristicSignalKind.DoubleExtension, 60, true);
        // -80 against +60 nets -20. Both signals stay listed, but the band drops to None.
        var negative = new HeuristicRule("neg", "neg", HeuristicSignalKind.SuspiciousScriptKeyword, -80, true);
        // The name fires the double-extension rule and the content the keyword rule, giving two
        // signals.
        var input = new HeuristicInput("a.pdf.exe", "iex(");

        var single = HeuristicEvaluator.Evaluate(new HeuristicRuleSet([strong], DateTimeOffset.UtcNow), input);
        var cancelled = HeuristicEvaluator.Evaluate(new HeuristicRuleSet([strong, negative], DateTimeOffset.UtcNow), input);

        Assert.Equal(HeuristicConfidenceBand.Low, single.Band);
        Assert.Equal(2, cancelled.Signals.Count);
        Assert.Equal(HeuristicConfidenceBand.None, cancelled.Band);
    }
}
