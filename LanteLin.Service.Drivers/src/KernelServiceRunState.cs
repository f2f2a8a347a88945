/*
 * Run states of a kernel service as reported by the service controller.
 */
namespace LanteLin.Service.Drivers
{
    public enum KernelServiceRunState
    {
        /// <summary>
        /// Unknown is 0, so it is the default for an uninitialised value.
        /// </summary>
        Unknown = 0,
        Stopped,
        StartPending,
        Running,
        StopPending
    }
}
