/*
 * Contracts that decide whether the kernel driver may be activated, and that report whether
 * activation is being requested.
 */
namespace LanteLin.Service.Drivers
{
    public interface IKernelActivationAuthority
    {
        bool MayActivate(bool intent, out DriverReasonCode reason);
    }

    public interface IKernelActivationIntent
    {
        bool IsActivationRequested();
    }
}
