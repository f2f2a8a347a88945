namespace LanteLin.Contracts;

/// <summary>
/// Boot-time protection coverage snapshot.
/// </summary>
public sealed record BootTimeStatusDto(
    bool Configured,
    bool EarlyStartReady,
    BootStartMode StartMode,
    bool DriverAvailable,
    bool DriverHealthy,
    bool CallbackActive,
    BootCoverageContinuity Continuity,
    bool Degraded,
    string BootSessionId,
    DateTimeOffset SystemBootTimeUtc,
    DateTimeOffset? DriverObservingSinceUtc,
    string StatusText);
