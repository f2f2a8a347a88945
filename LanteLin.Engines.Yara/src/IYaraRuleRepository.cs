namespace LanteLin.Engines.Yara;

/// <summary>
/// Lists, validates and loads the rule files under one rules directory.
/// </summary>
public interface IYaraRuleRepository
{
    string RulesDirectory { get; }

    YaraRuleValidationResult Validate(string ruleFilePath);

    Task<IReadOnlyList<YaraRuleMetadata>> ListAsync(CancellationToken cancellationToken);

    Task<YaraRuleSet> LoadAsync(CancellationToken cancellationToken);

    Task<YaraHealth> CheckHealthAsync(CancellationToken cancellationToken);
}
