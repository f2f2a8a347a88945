using System.IO.Pipes;
using System.Runtime.InteropServices;
using LanteLin.Core.Authorization;

namespace LanteLin.Service.Ipc;

/// <summary>
/// Off Windows the control pipe is a Unix domain socket: the caller's identity is the socket peer's credentials
/// (SO_PEERCRED on Linux: pid, uid, gid; getpeereid elsewhere). uid 0 counts as elevated, as membership of
/// Administrators does on Windows.
/// </summary>
public static class UnixPeerCallerIdentity
{
    /// <summary>Identity of the peer connected to <paramref name="server"/>. Null when it cannot be read.</summary>
    public static AuthenticatedCallerContext? Capture(NamedPipeServerStream server)
    {
        try
        {
            // For a named pipe the handle is the connected socket's file descriptor.
            var fd = (int)server.SafePipeHandle.DangerousGetHandle();
            uint uid;
            var pid = 0;
            if (OperatingSystem.IsLinux())
            {
                // struct ucred { pid_t pid; uid_t uid; gid_t gid; }
                var cred = new int[3];
                var len = (uint)(sizeof(int) * 3);
                if (getsockopt(fd, SolSocket, SoPeerCred, cred, ref len) != 0) return null;
                pid = cred[0];
                uid = (uint)cred[1];
            }
            else if (getpeereid(fd, out uid, out _) != 0)
            {
                return null;
            }

            var passwd = getpwuid(uid);
            var name = passwd == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(passwd));
            return new AuthenticatedCallerContext(
                // S-1-22-1-<uid>: the SID space that maps Unix users.
                UserSid: $"S-1-22-1-{uid}",
                UserName: name ?? uid.ToString(),
                IsAuthenticated: true,
                IsLocal: true,
                IsElevatedAdministrator: uid == 0,
                ClientProcessId: pid,
                ConnectionId: Guid.NewGuid().ToString(),
                EstablishedUtc: DateTimeOffset.UtcNow);
        }
        catch
        {
            return null;
        }
    }

    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int optionName, int[] optionValue, ref uint optionLength);

    [DllImport("libc", SetLastError = true)]
    private static extern int getpeereid(int socket, out uint uid, out uint gid);

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr getpwuid(uint uid);
}
