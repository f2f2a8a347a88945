namespace LanteLin.Core.Quarantine;

/// <summary>
/// Well-known quarantine roots.
/// </summary>
public static class QuarantinePaths
{
    /// <summary>The production quarantine root (COMMON APPDATA).</summary>
    public static string ProductionRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LanteLin", "Quarantine");

    /// <summary>The user-local dev root.</summary>
    public static string DevFallbackRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LanteLin", "Quarantine");
}
