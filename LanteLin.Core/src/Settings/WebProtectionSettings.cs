namespace LanteLin.Core.Settings;

/// <summary>
/// Reputacja domen przez RDAP.
/// </summary>
public sealed record WebProtectionSettings
{
    /// <summary>
    /// Off by default, so no domain lookups are made.
    /// </summary>
    public bool RdapEnabled { get; init; }
}
