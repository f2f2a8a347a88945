namespace LanteLin.Service.Drivers;

/// <summary>
/// Production <see cref="IKernelActivationAuthority"/>: activation is allowed only when the
/// operator asked for it; without that intent the authority refuses.
/// </summary>
public sealed class KernelActivationAuthority : IKernelActivationAuthority
{
    public bool MayActivate(bool intent, out DriverReasonCode reason)
    {
        reason = intent ? DriverReasonCode.Ok : DriverReasonCode.ActivationAuthorityRefused;
        return intent;
    }
}
