using LanteLin.Engines.Abstractions;
using LanteLin.Engines.Yara;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Engines;

/// <summary>
/// Runs against Debian's libyara9, which the build lays under native/yara with its lock.
/// </summary>
public sealed class YaraEngineTests : IDisposable
{
    internal const string MatchingRule = "rule lantelin_marker { strings: $a = \"LANTELIN-YARA-TEST-MARKER\" condition: $a }";
    internal const string OtherRule = "rule other_marker { strings: $a = \"NOT-IN-THE-SAMPLE-42\" condition: $a }";

    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    private YaraScanEngine Engine(string rulesFolder, params string[] rules)
    {
        for (int i = 0; i < rules.Length; i++) _dir.File(Path.Combine(rulesFolder, $"r{i}.yar"), rules[i]);
        Directory.CreateDirectory(Path.Combine(_dir.Path, rulesFolder));
        return new YaraScanEngine(new YaraConfiguration { RulesDirectory = Path.Combine(_dir.Path, rulesFolder) });
    }

    [Fact]
    public async Task A_matching_rule_is_a_threat_a_rule_that_does_not_match_is_clean_and_no_rules_is_unavailable()
    {
        string sample = _dir.File("sample.bin", "header LANTELIN-YARA-TEST-MARKER trailer");

        var hit = await Engine("match", MatchingRule).ScanForVerdictAsync(sample, CancellationToken.None);
        var miss = await Engine("miss", OtherRule).ScanForVerdictAsync(sample, CancellationToken.None);
        var none = await Engine("empty").ScanForVerdictAsync(sample, CancellationToken.None);

        Assert.True(Engine("empty").IsAvailable);
        Assert.Equal(EngineOutcome.Threat, hit.Outcome);
        Assert.Equal(EngineOutcome.Clean, miss.Outcome);
        Assert.Equal(EngineOutcome.Unavailable, none.Outcome);
    }

    [Fact]
    public void A_library_that_does_not_match_its_lock_is_never_loaded()
    {
        string native = Path.Combine(_dir.Path, "native");
        Directory.CreateDirectory(native);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "native", "yara", "libyara.so"), Path.Combine(native, "libyara.so"));
        var config = new NativeLibyaraConfiguration { NativeDirectory = native };

        var noLock = NativeLibyaraProbe.Probe(config);
        File.WriteAllText(Path.Combine(native, "libyara.lock.json"),
            "{ \"Version\": \"4.2.3\", \"Sha256\": \"" + new string('0', 64) + "\", \"Path\": \"libyara.so\" }");
        var mismatch = NativeLibyaraProbe.Probe(config);
        var scan = NativeLibyaraScanner.ScanFile(MatchingRule, _dir.File("s.txt", "LANTELIN-YARA-TEST-MARKER"), config);

        Assert.Equal(NativeLibState.LockInvalid, noLock.State);
        Assert.Equal(NativeLibState.ChecksumMismatch, mismatch.State);
        Assert.Equal(NativeScanStatus.Unavailable, scan.Status);
    }

    [Fact]
    public void A_rule_with_a_syntax_error_does_not_compile()
    {
        var broken = NativeLibyaraCompiler.CompileString("rule broken { condition: }");
        var good = NativeLibyaraCompiler.CompileString(MatchingRule);

        Assert.Equal(NativeCompileStatus.CompileError, broken.Status);
        Assert.True(good.Success);
    }
}
