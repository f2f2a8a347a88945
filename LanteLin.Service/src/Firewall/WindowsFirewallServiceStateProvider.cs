/*
 * Reports the firewall as running, stopped or unknown from the status of one Windows service,
 * folding pending transitions into their target state.
 */
using System.ServiceProcess;
using LanteLin.Core.Firewall;

namespace LanteLin.Service.Firewall
{
    /// <summary>
    /// Firewall state based on Windows Firewall service status.
    /// This is not a full firewall rule-evaluation model.
    /// </summary>
    public sealed class WindowsFirewallServiceStateProvider : IFirewallServiceStateProvider
    {
        private const string FirewallServiceName = "mpssvc";

        public FirewallServiceState GetState()
        {
            try
            {
                using var controller = new ServiceController(FirewallServiceName);

                // A pending state counts as its destination, so StartPending reads as Running;
                // paused states fall through to Unknown.
                return controller.Status switch
                {
                    ServiceControllerStatus.Running or ServiceControllerStatus.StartPending
                        => FirewallServiceState.Running,
                    ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending
                        => FirewallServiceState.Stopped,
                    _ => FirewallServiceState.Unknown
                };
            }
            catch
            {
                // Any exception, such as a missing service or denied access, yields Unknown
                // instead of reaching the caller.
                return FirewallServiceState.Unknown;
            }
        }
    }
}
