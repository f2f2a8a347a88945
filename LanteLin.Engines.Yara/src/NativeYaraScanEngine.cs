using System.Diagnostics;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Engines.Yara;

/// <summary>
/// YARA in the native worker process: each scan sends the current rule text and the file path
/// to the worker through <see cref="INativeYaraHostClient"/>. A worker that is not running, or
/// no rules, answers Unavailable.
/// </summary>
public sealed class NativeYaraScanEngine : IVerdictScanEngine
{
    private readonly INativeYaraHostClient _client;
    private readonly Func<CancellationToken, Task<string?>> _loadRuleText;

    public NativeYaraScanEngine(INativeYaraHostClient client, Func<CancellationToken, Task<string?>> loadRuleText)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _loadRuleText = loadRuleText ?? throw new ArgumentNullException(nameof(loadRuleText));
    }

    public string Id => "yara-native";

    public string DisplayName => "YARA (native host)";

    public int Priority => 25;

    public async Task<EngineVerdict> ScanForVerdictAsync(string path, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        if (!_client.IsRunning)
        {
            return YaraVerdicts.Empty(Id, EngineOutcome.Unavailable, "native YARA host is not running", sw.ElapsedMilliseconds);
        }

        var ruleText = await _loadRuleText(cancellationToken).ConfigureAwait(false);
        if (ruleText is null)
        {
            return YaraVerdicts.Empty(Id, EngineOutcome.Unavailable, "no YARA rules loaded", sw.ElapsedMilliseconds);
        }

        var result = await _client.ScanFileAsync(ruleText, Path.GetFullPath(path), cancellationToken).ConfigureAwait(false);
        return YaraVerdicts.From(Id, result, sw.ElapsedMilliseconds);
    }
}
