namespace LanteLin.Engines.Yara;

public enum NativeYaraHostState
{
    Available,
    Unavailable,
}

/// <summary>
/// The worker's Health/Version reply payload: its own version and what it found of libyara.
/// </summary>
public sealed record NativeYaraHostInfo(
    string? HostVersion,
    string? ExpectedLibYaraVersion,
    string? LoadedLibYaraVersion,
    NativeLibState NativeState,
    string Message);

/// <summary>
/// Health of the worker process as seen by <see cref="NativeYaraHostClient"/>.
/// </summary>
public sealed record NativeYaraHostHealth(
    NativeYaraHostState State,
    string? HostVersion,
    string? ExpectedLibYaraVersion,
    string? LoadedLibYaraVersion,
    NativeLibState NativeState,
    string Message)
{
    public static NativeYaraHostHealth Unavailable(string message) =>
        new(NativeYaraHostState.Unavailable, null, null, null, NativeLibState.Unknown, message);
}
