/*
 * Reports and changes the state of the LanteLin Windows service through the service control
 * manager. Start always goes through Control, which opens a controller, runs the given steps and
 * attaches a fresh GetStatus to the result on success and on failure. Stop and restart take that
 * path only when the current process is not itself running as a Windows service. Inside the
 * service they launch sc.exe, or cmd.exe running net commands, and return as soon as the child
 * process has started, without waiting for the change.
 */
using System.Diagnostics;
using System.ServiceProcess;
using LanteLin.Core.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace LanteLin.Service;

/// <summary>
/// The LanteLin service through the Windows service control manager. A stop or restart asked of
/// the running service itself would end the process that serves the request, so it is handed to
/// a detached sc.exe/net.exe and reported as requested. Off Windows the status is Unknown and every
/// action fails.
/// </summary>
public sealed class WindowsServiceController : IServiceController
{
    public const string ServiceName = "LanteLin";
    /// <summary>
    /// Bound on each WaitForStatus. When it runs out, WaitForStatus throws and Control turns that
    /// into a failed result carrying the exception message.
    /// </summary>
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(30);

    public ServiceStatusInfo GetStatus()
    {
        if (!OperatingSystem.IsWindows()) return ServiceStatusInfo.Unknown("Service control is only available on Windows.");
        try
        {
            // Checking the service list first gives NotInstalled for a missing service instead of
            // the exception that reading Status on it would raise. The name comparison ignores
            // case.
            if (!ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase)))
                return ServiceStatusInfo.NotInstalled;
            using var sc = new ServiceController(ServiceName);
            // States other than Running and Stopped, such as StartPending or Paused, are reported
            // as Installed with the enum name as the text.
            return sc.Status switch
            {
                ServiceControllerStatus.Running => new ServiceStatusInfo(ServiceState.Running, "Running"),
                ServiceControllerStatus.Stopped => new ServiceStatusInfo(ServiceState.Stopped, "Stopped"),
                var other => new ServiceStatusInfo(ServiceState.Installed, other.ToString()),
            };
        }
        catch (Exception ex)
        {
            return ServiceStatusInfo.Unknown(ex.Message);
        }
    }

    /// <summary>
    /// The token only keeps Task.Run from starting the work when it is already cancelled. A start
    /// and its wait of up to WaitTimeout are not interrupted.
    /// </summary>
    public Task<ServiceControlResult> StartAsync(CancellationToken cancellationToken) =>
        Task.Run(() => Control(sc =>
        {
            if (sc.Status != ServiceControllerStatus.Running) sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
        }), cancellationToken);

    public Task<ServiceControlResult> StopAsync(CancellationToken cancellationToken) =>
        WindowsServiceHelpers.IsWindowsService()
            ? Task.FromResult(Detached("sc.exe", $"stop {ServiceName}"))
            : Task.Run(() => Control(sc =>
            {
                if (sc.Status != ServiceControllerStatus.Stopped) sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
            }), cancellationToken);

    public Task<ServiceControlResult> RestartAsync(CancellationToken cancellationToken) =>
        WindowsServiceHelpers.IsWindowsService()
            ? Task.FromResult(Detached("cmd.exe", $"/c net stop {ServiceName} & net start {ServiceName}"))
            : Task.Run(() => Control(sc =>
            {
                // A service that is already stopped goes straight to Start. Otherwise it is
                // stopped and must reach Stopped before Start is called.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
                }

                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
            }), cancellationToken);

    private ServiceControlResult Control(Action<ServiceController> action)
    {
        if (!OperatingSystem.IsWindows())
            return new ServiceControlResult(false, GetStatus(), "Service control is only available on Windows.");
        try
        {
            using var sc = new ServiceController(ServiceName);
            action(sc);
            // The status is read after the action, so the result shows where the service ended up.
            return new ServiceControlResult(true, GetStatus(), null);
        }
        catch (Exception ex)
        {
            return new ServiceControlResult(false, GetStatus(), ex.Message);
        }
    }

    private ServiceControlResult Detached(string exe, string arguments)
    {
        try
        {
            // Disposing the Process object only releases the handle; the child keeps running.
            // Success here means the child was launched, and the status that follows is read at
            // once, before the stop or restart has happened.
            Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
            return new ServiceControlResult(true, GetStatus(), null);
        }
        catch (Exception ex)
        {
            return new ServiceControlResult(false, GetStatus(), ex.Message);
        }
    }
}
