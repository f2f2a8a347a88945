/*
 * Records carry service status: two parameterless requests, and responses that each wrap a
 * ServiceStatusDto snapshot.
 */
namespace LanteLin.Contracts;

public sealed record ServiceStatusDto(ServiceStateDto State, string Detail, bool IsInstalled, bool IsRunning)
{
    /// <summary>
    /// The initializer runs once, so every access returns this same instance, with both flags
    /// false.
    /// </summary>
    public static ServiceStatusDto NotInstalled { get; } = new(ServiceStateDto.NotInstalled, "Service is not installed.", false, false);
}

public sealed record GetServiceStatusRequest;

public sealed record GetServiceStatusResponse(ServiceStatusDto Status);

public sealed record ServiceControlRequest;

public sealed record ServiceControlResponse(bool Success, ServiceStatusDto Status, string? Error);
