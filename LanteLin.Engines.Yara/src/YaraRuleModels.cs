namespace LanteLin.Engines.Yara;

/// <summary>
/// Reason is null for a valid file.
/// </summary>
public sealed record YaraRuleValidationResult(string Path, bool IsValid, string? Reason)
{
    public static YaraRuleValidationResult Valid(string path) => new(path, true, null);

    public static YaraRuleValidationResult Invalid(string path, string reason) => new(path, false, reason);
}

public sealed record YaraRuleMetadata(
    string Name,
    string FullPath,
    long SizeBytes,
    DateTime LastWriteTimeUtc);

/// <summary>
/// The valid rule files found at load time; the rule text itself is read by the caller.
/// </summary>
public sealed record YaraRuleSet(
    string RulesDirectory,
    IReadOnlyList<YaraRuleMetadata> Rules,
    DateTimeOffset LoadedAtUtc);

public enum YaraHealthState
{
    Available,
    Degraded,
    Unavailable,
}

public sealed record YaraHealth(YaraHealthState State, int RuleCount, string Message);
