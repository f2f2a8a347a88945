namespace LanteLin.Core.Settings;

/// <summary>
/// Kernel driver setting.
/// </summary>
public sealed record KernelDriverSettings
{
    /// <summary>
    /// Explicit user request to activate the driver. Default OFF.
    /// </summary>
    public bool ActivationRequested { get; init; } = false;
}
