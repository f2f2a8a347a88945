using System.Diagnostics;
using System.Text;
using LanteLin.Contracts;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Engines.Yara;

/// <summary>
/// In-process YARA ("YaraLite"): the rules <see cref="FileSystemYaraRuleRepository"/> loads,
/// compiled and run by <see cref="NativeLibyaraScanner"/> against one file.
/// </summary>
public sealed class YaraScanEngine : IScanEngine, IVerdictScanEngine
{
    private readonly IYaraRuleRepository _rules;
    private readonly NativeLibyaraConfiguration _native;

    public YaraScanEngine(YaraConfiguration? configuration = null, NativeLibyaraConfiguration? nativeConfiguration = null)
    {
        _rules = new FileSystemYaraRuleRepository(configuration);
        _native = nativeConfiguration ?? NativeLibyaraConfiguration.Default;
    }

    public string Id => "yara";

    public string DisplayName => "YARA (in-process)";

    /// <summary>True when the pinned libyara is present, authentic and loadable.</summary>
    public bool IsAvailable => NativeLibyaraProbe.Probe(_native).IsPresent;

    public int Priority => 20;

    public async Task<EngineScanResult> ScanFileAsync(string path, CancellationToken cancellationToken)
    {
        var verdict = await ScanForVerdictAsync(path, cancellationToken).ConfigureAwait(false);
        // Only Threat is reported as infected; Clean, Unsupported, Unavailable and Error all come
        // back as not infected here.
        return verdict.Outcome == EngineOutcome.Threat
            ? new EngineScanResult(true, verdict.Category, verdict.ThreatName)
            : new EngineScanResult(false, ThreatCategory.None, null!);
    }

    public async Task<EngineVerdict> ScanForVerdictAsync(string path, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        // Rule text is read from disk again on every scan, and the elapsed time reported includes
        // that load.
        var ruleText = await LoadRuleTextAsync(cancellationToken).ConfigureAwait(false);
        // Null means the repository found no valid rule files, so there is nothing to compile.
        if (ruleText is null)
        {
            return YaraVerdicts.Empty(Id, EngineOutcome.Unavailable,
                $"no YARA rules under '{_rules.RulesDirectory}'", sw.ElapsedMilliseconds);
        }

        // libyara work is blocking; it runs off the caller's thread.
        var result = await Task.Run(() => NativeLibyaraScanner.ScanFile(ruleText, path, _native), cancellationToken)
            .ConfigureAwait(false);
        return YaraVerdicts.From(Id, result, sw.ElapsedMilliseconds);
    }

    private async Task<string?> LoadRuleTextAsync(CancellationToken cancellationToken)
    {
        var set = await _rules.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (set.Rules.Count == 0)
        {
            return null;
        }

        var builder = new StringBuilder();
        foreach (var rule in set.Rules)
        {
            // AppendLine ends each file with a newline, so the last line of one rule file never
            // runs into the first line of the next.
            builder.AppendLine(await File.ReadAllTextAsync(rule.FullPath, cancellationToken).ConfigureAwait(false));
        }

        return builder.ToString();
    }
}
