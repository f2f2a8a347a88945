namespace LanteLin.Core.Exclusions;

/// <summary>
/// Production and development roots of the exclusion store and its audit file; mirrors
/// <see cref="LanteLin.Core.Quarantine.QuarantinePaths"/>.
/// </summary>
public static class ExclusionPaths
{
    /// <summary>The production root: <c>%ProgramData%\LanteLin\Exclusions</c>.</summary>
    public static string ProductionRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteLin", "Exclusions");

    /// <summary>The user-local dev root.</summary>
    public static string DevFallbackRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanteLin", "Exclusions");

    public static string StoreFile(string root) => Path.Combine(root, "exclusions.json");

    public static string AuditFile(string root) => Path.Combine(root, "exclusions-audit.jsonl");
}
