using System.ServiceProcess;
using LanteLin.Contracts;
using LanteLin.Core.SystemSecurity;

namespace LanteLin.Service.SystemSecurity;

/// <summary>
/// The installed services from the service control manager. A remote-access service that runs or
/// starts automatically is a concern, as is a core security service that is not running; the rest
/// are listed as "Other". Off Windows the list is empty.
/// </summary>
public sealed class WindowsServiceAuditProvider : IServiceAuditProvider
{
    private static readonly HashSet<string> RemoteAccess = new(StringComparer.OrdinalIgnoreCase)
    {
        "RemoteRegistry", "TermService", "TlntSvr", "WinRM", "SNMP", "FTPSVC", "SSDPSRV", "upnphost", "RemoteAccess", "sshd",
    };

    private static readonly HashSet<string> Security = new(StringComparer.OrdinalIgnoreCase)
    {
        "WinDefend", "mpssvc", "BFE", "wscsvc", "EventLog", "wuauserv",
    };

    public IReadOnlyList<ServiceAuditItemDto> Get()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<ServiceAuditItemDto>();
        var items = new List<ServiceAuditItemDto>();
        try
        {
            foreach (var sc in ServiceController.GetServices())
            {
                using (sc)
                {
                    try
                    {
                        var status = sc.Status;
                        var start = sc.StartType;
                        var (category, concern) =
                            RemoteAccess.Contains(sc.ServiceName) ? ("Remote access", status == ServiceControllerStatus.Running || start == ServiceStartMode.Automatic)
                            : Security.Contains(sc.ServiceName) ? ("Security", status != ServiceControllerStatus.Running)
                            : ("Other", false);
                        items.Add(new ServiceAuditItemDto(sc.ServiceName, sc.DisplayName, status.ToString(), start.ToString(), category, concern));
                    }
                    catch
                    {
                        // A service that vanished or denies its status is skipped.
                    }
                }
            }
        }
        catch
        {
        }

        return items;
    }
}
