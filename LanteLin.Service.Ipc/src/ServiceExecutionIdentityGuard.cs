using System.Security.Principal;

namespace LanteLin.Service.Ipc;

/// <summary>
/// Identity boundary of the control channel: commands run only as the service's own identity. <see cref="Initialize"/>
/// captures the process identity once at start-up (Windows only); before every dispatch the host asks
/// <see cref="IsRunningAsService"/> whether the connection thread still runs as that identity, not impersonating the
/// pipe client.
/// </summary>
public static class ServiceExecutionIdentityGuard
{
    private static SecurityIdentifier? _serviceSid;

    /// <summary>Captures the SID of the process identity. Called once, on Windows, at service start-up.</summary>
    public static void Initialize()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var identity = WindowsIdentity.GetCurrent();
        _serviceSid = identity.User;
    }

    /// <summary>
    /// True when the current thread runs as the captured service identity and is not impersonating. Off Windows there
    /// is no impersonation and <see cref="Initialize"/> is never called, so the answer is true; on Windows without
    /// initialisation it is false (fail-closed).
    /// </summary>
    public static bool IsRunningAsService()
    {
        if (!OperatingSystem.IsWindows()) return true;
        var serviceSid = _serviceSid;
        if (serviceSid is null) return false;
        try
        {
            // GetCurrent(true) answers null unless the thread carries an impersonation token.
            using (var threadToken = WindowsIdentity.GetCurrent(ifImpersonating: true))
            {
                if (threadToken is not null) return false;
            }
            using var current = WindowsIdentity.GetCurrent();
            return current.User == serviceSid;
        }
        catch
        {
            return false;
        }
    }
}
