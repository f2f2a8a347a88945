using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using LanteLin.Core.Firewall;

namespace LanteLin.Service.Firewall;

/// <summary>
/// Every public method returns an outcome rather than throwing, with access denial kept apart from
/// other failures.
/// </summary>
public sealed class WindowsFirewallRemediator : IFirewallRemediator
{
    // NET_FW_PROFILE2_* bitmasks
    private const int ProfileDomain  = 0x1;
    private const int ProfilePrivate = 0x2;
    private const int ProfilePublic  = 0x4;
    private const int ActionBlock    = 0;
    private const int ErrorAccessDenied = 5; // Win32 ERROR_ACCESS_DENIED
    private const int EAccessDenied = unchecked((int)0x80070005); // E_ACCESSDENIED (HRESULT)

    public FirewallRemediationOutcome EnableProfile(FirewallProfile profile) => DoPolicy(policy =>
        policy.FirewallEnabled[Bit(profile)] = true);

    public FirewallRemediationOutcome SetDefaultInboundBlock(FirewallProfile profile) => DoPolicy(policy =>
        policy.DefaultInboundAction[Bit(profile)] = ActionBlock);

    public FirewallRemediationOutcome StartFirewallService()
    {
        try
        {
            using var sc = new ServiceController("mpssvc");
            sc.Start();
            // Start throws if the service is already running, so that case reports Failed rather
            // than Applied. A wait over ten seconds also throws and reports Failed.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            return FirewallRemediationOutcome.Applied;
        }
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            return FirewallRemediationOutcome.AccessDenied;
        }
        catch
        {
            return FirewallRemediationOutcome.Failed;
        }
    }

    /// <summary>Creates the NetFwPolicy2 COM object, runs <paramref name="apply"/>, and maps errors to an outcome.</summary>
    private static FirewallRemediationOutcome DoPolicy(Action<dynamic> apply)
    {
        try
        {
            // A null ProgID lookup or instance is reported as Failed, not thrown, so callers only
            // ever see an outcome.
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (policyType is null) return FirewallRemediationOutcome.Failed;
            object? instance = Activator.CreateInstance(policyType);
            if (instance is null) return FirewallRemediationOutcome.Failed;
            dynamic policy = instance;
            apply(policy);
            return FirewallRemediationOutcome.Applied;
        }
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            return FirewallRemediationOutcome.AccessDenied;
        }
        catch
        {
            return FirewallRemediationOutcome.Failed;
        }
    }

    /// <summary>
    /// Any value other than Domain or Private, including undefined enum values, maps to the Public
    /// bit.
    /// </summary>
    private static int Bit(FirewallProfile profile) => profile switch
    {
        FirewallProfile.Domain  => ProfileDomain,
        FirewallProfile.Private => ProfilePrivate,
        _                       => ProfilePublic,
    };

    private static bool IsAccessDenied(Exception? ex)
    {
        // Walks the InnerException chain because dynamic COM calls and ServiceController wrap the
        // native error, so a denial can sit below the top exception.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is UnauthorizedAccessException) return true;
            // Only the E_ACCESSDENIED HRESULT counts here; any other COM failure, including other
            // denials, falls through to Failed.
            if (e is COMException com && com.HResult == EAccessDenied) return true;
            if (e is Win32Exception w32 && w32.NativeErrorCode == ErrorAccessDenied) return true;
        }
        return false;
    }
}
