using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteLin.Ipc.Client;

/// <summary>
/// Checks that the process serving the control pipe is the installed LanteLin service before the
/// client trusts it with any request. Any failure of the check itself counts as "not trusted".
/// </summary>
public static class PipeServerTrust
{
    /// <summary>The Windows service name the service registers under (002 Program.cs).</summary>
    private const string ServiceName = "LanteLin";

    /// <summary>
    /// Windows: the pipe's server process must be the process the Service Control Manager runs for
    /// the installed LanteLin service. Elsewhere the pipe is a Unix domain socket: the process that
    /// owns its listening end must run as this user or as root.
    /// </summary>
    public static bool Verify(NamedPipeClientStream pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        try
        {
            return OperatingSystem.IsWindows() ? VerifyWindows(pipe.SafePipeHandle) : VerifyUnix(pipe.SafePipeHandle);
        }
        catch
        {
            return false;
        }
    }

    private static bool VerifyWindows(SafePipeHandle handle)
    {
        if (!GetNamedPipeServerProcessId(handle, out var serverPid)) return false;

        var scm = OpenSCManagerW(null, null, ScManagerConnect);
        if (scm == IntPtr.Zero) return false;
        try
        {
            var service = OpenServiceW(scm, ServiceName, ServiceQueryStatus);
            if (service == IntPtr.Zero) return false;
            try
            {
                // SERVICE_STATUS_PROCESS is nine DWORDs; dwProcessId is the eighth.
                var status = new byte[36];
                if (!QueryServiceStatusEx(service, ScStatusProcessInfo, status, status.Length, out _)) return false;
                var servicePid = BitConverter.ToUInt32(status, 28);
                return servicePid != 0 && servicePid == serverPid;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    private static bool VerifyUnix(SafePipeHandle handle)
    {
        // For a named pipe the handle is the connected socket's file descriptor.
        var fd = (int)handle.DangerousGetHandle();
        uint peerUid;
        if (OperatingSystem.IsLinux())
        {
            // struct ucred { pid_t pid; uid_t uid; gid_t gid; }
            var cred = new int[3];
            var len = (uint)(sizeof(int) * 3);
            if (getsockopt(fd, SolSocket, SoPeerCred, cred, ref len) != 0) return false;
            peerUid = (uint)cred[1];
        }
        else if (getpeereid(fd, out peerUid, out _) != 0)
        {
            return false;
        }

        return peerUid == 0 || peerUid == geteuid();
    }

    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ScStatusProcessInfo = 0;
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, byte[] buffer, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int optionName, int[] optionValue, ref uint optionLength);

    [DllImport("libc", SetLastError = true)]
    private static extern int getpeereid(int socket, out uint uid, out uint gid);

    [DllImport("libc")]
    private static extern uint geteuid();
}
