/*
 * Platform checks used to gate driver activation: supported OS, Secure Boot and HVCI.
 */
namespace LanteLin.Service.Drivers
{
    public interface IPlatformEnvironment
    {
        bool IsSupportedOs(out string detail);
        bool IsSecureBootEnabled();
        bool IsHvciRunning();
    }
}
