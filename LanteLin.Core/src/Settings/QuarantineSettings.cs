namespace LanteLin.Core.Settings;

/// <summary>
/// Automatyczna kwarantanna.
/// </summary>
public sealed record QuarantineSettings
{
    /// <summary>
    /// On by default. Real-time protection has its own separate flag.
    /// </summary>
    public bool AutoQuarantine { get; init; } = true;
}
