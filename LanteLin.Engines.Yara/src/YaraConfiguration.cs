namespace LanteLin.Engines.Yara;

/// <summary>
/// Where rule files live and which files count as rules.
/// </summary>
public sealed record YaraConfiguration
{
    /// <summary>Bundled rules beside the application: <c>&lt;base&gt;/rules/yara</c>.</summary>
    public static YaraConfiguration Default { get; } = new();

    public string RulesDirectory { get; init; } = Path.Combine(AppContext.BaseDirectory, "rules", "yara");

    public IEnumerable<string> AllowedExtensions { get; init; } = [".yar", ".yara"];

    public long MaxRuleFileSizeBytes { get; init; } = 1024 * 1024;   // 1 MiB
}
