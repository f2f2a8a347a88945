/*
 * Maps a service status to a one-line display label, giving each known state fixed text.
 */
using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

public static class ServiceStatusFormatter
{
    /// <summary>
    /// Other states fall to the last arm, which adds the detail in parentheses unless it is blank.
    /// </summary>
    public static string Describe(ServiceStatusDto status) => status.State switch
    {
        ServiceStateDto.RunningService => "Service: Installed, Running",
        ServiceStateDto.StoppedService => "Service: Installed, Stopped",
        ServiceStateDto.InstalledButNotRunning => "Service: Installed",
        ServiceStateDto.InBackgroundNotInstalled => "Service: Running (background)",
        _ => string.IsNullOrWhiteSpace(status.Detail) ? "Service: Unknown" : $"Service: Unknown ({status.Detail})",
    };
}
