using LanteLin.Contracts;

namespace LanteLin.Core.Settings;

/// <summary>
/// Preferencje wyglądu.
/// </summary>
public sealed record UiSettings
{
    /// <summary>
    /// Defaults to the enum's zero value.
    /// </summary>
    public ThemeMode ThemeMode { get; init; }
}
