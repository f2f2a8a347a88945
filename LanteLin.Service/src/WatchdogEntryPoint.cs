using System.ServiceProcess;
using LanteLin.Core.Watchdog;

namespace LanteLin.Service;

/// <summary>
/// The <c>--watchdog</c> mode: one observation of the LanteLin service through the service
/// controller, restarting it only when it stopped while set to start automatically, audited to the
/// log the service's watchdog history reads. What launches the pass periodically is not the
/// service's business.
/// </summary>
public static class WatchdogEntryPoint
{
    private const string ServiceName = "LanteLin";

    public static async Task RunAsync()
    {
        // The same file the composition root hands to WatchdogHistoryCommandHandler.
        string auditPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LanteLin", "Watchdog", "audit.log");
        var runner = new WatchdogRunner(
            new WindowsServiceController(), new WatchdogAuditStore(auditPath), IsAutomaticStart,
            WatchdogPolicyConfig.Default);
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var decision = await runner.RunOnceAsync(timeout.Token);
        Console.WriteLine($"LanteLin watchdog pass: {decision} (audit log {auditPath}).");
    }

    /// <summary>False off Windows, when the service is not installed, or when SCM cannot be read.</summary>
    private static bool IsAutomaticStart()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var controller = new ServiceController(ServiceName);
            return controller.StartType == ServiceStartMode.Automatic;
        }
        catch
        {
            return false;
        }
    }
}
