namespace LanteLin.Core.Settings;

/// <summary>
/// Breach lookup setting.
/// </summary>
public sealed record DarkWebSettings
{
    /// <summary>Breach server endpoint; empty means none, so breach lookups stay off.</summary>
    public string Endpoint { get; init; } = "";
}
