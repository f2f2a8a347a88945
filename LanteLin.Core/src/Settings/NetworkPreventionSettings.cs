using LanteLin.Contracts;

namespace LanteLin.Core.Settings;

/// <summary>
/// Network-based Prevention settings.
/// </summary>
public sealed record NetworkPreventionSettings
{
    /// <summary>Activation gate (default OFF).</summary>
    public bool Enabled { get; init; } = false;

    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<NetworkBlockRule> Rules { get; init; } = Array.Empty<NetworkBlockRule>();
}
