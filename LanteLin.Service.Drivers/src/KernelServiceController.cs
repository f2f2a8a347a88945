/*
 * Reads and drives the driver's Windows service through advapi32. QueryConfig reads and checks the
 * configuration, QueryState maps the current state, and Start and Stop send the request and then
 * poll until the wanted state or the timeout. Every operation goes through WithService, which
 * opens the SCM and the service with the access that operation needs, runs the body, maps open
 * failures to reason codes and closes both handles, service first. Nothing is kept between calls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LanteLin.Service.Drivers;

/// <summary>What the service control manager holds for the driver service.</summary>
public sealed record KernelServiceConfig(
    uint ServiceType,
    uint StartType,
    uint ErrorControl,
    string ImagePath);

/// <summary>
/// The driver service through the service control manager (advapi32). Off Windows there is no
/// SCM, so the service reads as absent. A configuration that differs from
/// <see cref="KernelDriverIdentity"/>'s expected values is returned as null with
/// <see cref="DriverReasonCode.ScmConfigMismatch"/>.
/// </summary>
public sealed class KernelServiceController : IKernelServiceController
{
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_CONFIG = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_START = 0x0010;
    private const uint SERVICE_STOP = 0x0020;
    private const uint SERVICE_CONTROL_STOP = 0x00000001;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    private const int ERROR_SERVICE_NOT_ACTIVE = 1062;

    /// <summary>
    /// Layout of the SCM's status record, filled by QueryServiceStatus and ControlService; only
    /// CurrentState is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
    }

    /// <summary>
    /// Head of the configuration block; the nint fields point to strings held in the same native
    /// buffer, so they are valid only while that buffer is allocated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct QUERY_SERVICE_CONFIG
    {
        public uint ServiceType, StartType, ErrorControl;
        public nint BinaryPathName, LoadOrderGroup;
        public uint TagId;
        public nint Dependencies, ServiceStartName, DisplayName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenServiceW(nint scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfigW(nint service, nint config, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceW(nint service, int argCount, nint args);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, uint control, out SERVICE_STATUS status);

    public (KernelServiceConfig? config, DriverReasonCode reason) QueryConfig(string serviceName)
    {
        var reason = WithService(serviceName, SERVICE_QUERY_CONFIG, DriverReasonCode.ScmQueryFailed, out KernelServiceConfig? config, service =>
        {
            // Called first with no buffer to learn the needed size; the expected result is failure
            // with ERROR_INSUFFICIENT_BUFFER and a positive count, and anything else is a query
            // failure.
            QueryServiceConfigW(service, 0, 0, out int needed);
            if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER || needed <= 0) return (null, DriverReasonCode.ScmQueryFailed);
            nint buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!QueryServiceConfigW(service, buffer, needed, out _)) return (null, DriverReasonCode.ScmQueryFailed);
                var raw = Marshal.PtrToStructure<QUERY_SERVICE_CONFIG>(buffer);
                // The image path is copied into a managed string before the finally block frees
                // the buffer; a null pointer becomes an empty string.
                var found = new KernelServiceConfig(raw.ServiceType, raw.StartType, raw.ErrorControl,
                    Marshal.PtrToStringUni(raw.BinaryPathName) ?? string.Empty);
                // Service type, start type and error control must all equal the expected values;
                // the image path is not compared here, and KernelIdentityGate resolves it
                // afterwards.
                bool matches = found.ServiceType == KernelDriverIdentity.ExpectedServiceType
                    && found.StartType == KernelDriverIdentity.ExpectedStartType
                    && found.ErrorControl == KernelDriverIdentity.ExpectedErrorControl;
                // A configuration that does not match is not handed back at all, only the
                // ScmConfigMismatch reason.
                return matches ? (found, DriverReasonCode.Ok) : (null, DriverReasonCode.ScmConfigMismatch);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        });
        return (config, reason);
    }

    public (KernelServiceRunState state, DriverReasonCode reason) QueryState(string serviceName)
    {
        // A failed status query gives Unknown with ScmQueryFailed.
        var reason = WithService(serviceName, SERVICE_QUERY_STATUS, DriverReasonCode.ScmQueryFailed, out KernelServiceRunState state, service =>
            QueryServiceStatus(service, out var status)
                ? (Map(status.CurrentState), DriverReasonCode.Ok)
                : (KernelServiceRunState.Unknown, DriverReasonCode.ScmQueryFailed));
        return (state, reason);
    }

    public DriverReasonCode Start(string serviceName, TimeSpan timeout) =>
        WithService(serviceName, SERVICE_START | SERVICE_QUERY_STATUS, DriverReasonCode.ServiceStartFailed, out bool _, service =>
        {
            // ERROR_SERVICE_ALREADY_RUNNING counts as accepted, so starting a running service just
            // waits for Running, which holds at once.
            if (!StartServiceW(service, 0, 0) && Marshal.GetLastWin32Error() != ERROR_SERVICE_ALREADY_RUNNING)
                return (false, DriverReasonCode.ServiceStartFailed);
            // Once the request is accepted, the result is whatever WaitFor returns: Ok or
            // OperationTimedOut.
            return (true, WaitFor(service, KernelServiceRunState.Running, timeout));
        });

    public DriverReasonCode Stop(string serviceName, TimeSpan timeout) =>
        WithService(serviceName, SERVICE_STOP | SERVICE_QUERY_STATUS, DriverReasonCode.ServiceStopFailed, out bool _, service =>
        {
            // ERROR_SERVICE_NOT_ACTIVE counts as accepted, so stopping a stopped service succeeds
            // when WaitFor sees Stopped.
            if (!ControlService(service, SERVICE_CONTROL_STOP, out _) && Marshal.GetLastWin32Error() != ERROR_SERVICE_NOT_ACTIVE)
                return (false, DriverReasonCode.ServiceStopFailed);
            return (true, WaitFor(service, KernelServiceRunState.Stopped, timeout));
        });

    /// <summary>Opens the SCM and the service, runs <paramref name="body"/>, closes both. A missing
    /// service (or no SCM at all, off Windows) is ScmServiceAbsent.</summary>
    private static DriverReasonCode WithService<T>(string serviceName, uint access, DriverReasonCode failure, out T? result,
        Func<nint, (T? Value, DriverReasonCode Reason)> body)
    {
        result = default;
        // result stays default and no native call is made.
        if (!OperatingSystem.IsWindows()) return DriverReasonCode.ScmServiceAbsent;
        nint scm = 0, service = 0;
        try
        {
            scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
            // Failing to reach the SCM at all is a query failure, whatever operation was asked
            // for.
            if (scm == 0) return DriverReasonCode.ScmQueryFailed;
            service = OpenServiceW(scm, serviceName, access);
            if (service == 0)
            {
                // Only a service that does not exist maps to ScmServiceAbsent; any other open
                // failure gets the operation's own failure code.
                return Marshal.GetLastWin32Error() == ERROR_SERVICE_DOES_NOT_EXIST
                    ? DriverReasonCode.ScmServiceAbsent
                    : failure;
            }
            (result, var reason) = body(service);
            return reason;
        }
        catch
        {
            // An exception from the body or from interop becomes the operation's failure code; the
            // finally block still closes whatever was opened.
            return failure;
        }
        finally
        {
            // The service handle is closed before the SCM handle it was opened through.
            if (service != 0) CloseServiceHandle(service);
            if (scm != 0) CloseServiceHandle(scm);
        }
    }

    private static DriverReasonCode WaitFor(nint service, KernelServiceRunState wanted, TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // The state is checked before the clock, so a service already in the wanted state
            // succeeds even with a zero timeout; a failed status query simply counts as not there
            // yet.
            if (QueryServiceStatus(service, out var status) && Map(status.CurrentState) == wanted) return DriverReasonCode.Ok;
            if (clock.Elapsed >= timeout) return DriverReasonCode.OperationTimedOut;
            // Polls every 250 ms, so a 10-second timeout allows about 40 checks, and the calling
            // thread is blocked for the whole wait.
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Only these four SCM states get names; any other value reads as Unknown, which neither Start
    /// nor Stop waits for.
    /// </summary>
    private static KernelServiceRunState Map(uint currentState) => currentState switch
    {
        1 => KernelServiceRunState.Stopped,       // SERVICE_STOPPED
        2 => KernelServiceRunState.StartPending,  // SERVICE_START_PENDING
        3 => KernelServiceRunState.StopPending,   // SERVICE_STOP_PENDING
        4 => KernelServiceRunState.Running,       // SERVICE_RUNNING
        _ => KernelServiceRunState.Unknown,
    };
}
