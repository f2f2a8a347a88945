namespace LanteLin.Core.Settings;

/// <summary>
/// Cloud hash-lookup setting.
/// </summary>
public sealed record CloudProtectionSettings
{
    /// <summary>
    /// Defaults to off, so a fresh install never sends lookups until this is turned on.
    /// </summary>
    public bool Enabled { get; init; } = false;

    /// <summary>
    /// One-time first-use consent marker.
    /// </summary>
    public bool ConsentGranted { get; init; } = false;

    /// <summary>Remote endpoint.</summary>
    public string Endpoint { get; init; } = "";

    /// <summary>Lookup timeout in seconds.</summary>
    public int LookupTimeoutSeconds { get; init; } = 3;

    /// <summary>Cache lifetime in hours.</summary>
    public int CacheTtlHours { get; init; } = 6;
}
