using System.Text.Json;
using LanteLin.Core.Trial;
using LanteLin.Service.Drivers;
using LanteLin.Core.Authorization;
using LanteLin.Contracts;
using LanteLin.Core.Exclusions;
using LanteLin.Core.Firewall;
using LanteLin.Core.Hosting;
using LanteLin.Core.Licensing;
using LanteLin.Core.Quarantine;
using LanteLin.Core.Remediation;
using LanteLin.Core.Scanning;
using LanteLin.Core.Settings;
using LanteLin.Core.Update;
using LanteLin.Core.WebProtection;
using LanteLin.Core.Startup;
using LanteLin.Core.AppInventory;
using LanteLin.Core.Communication;
using LanteLin.Core.ActionCenter;
using LanteLin.Core.DataProtection;

namespace LanteLin.Service;

public sealed partial class ServiceWorker : BackgroundService
{
    /// <summary>Applies changed application settings live and refreshes the cached live settings
    /// so the status surface agrees with the settings currently in effect.</summary>
    public async Task ApplyAppSettingsAsync(LanteLin.Core.Settings.AppSettings settings, CancellationToken cancellationToken)
    {
        // The cache is set first and is never rolled back, so the status surface shows the new
        // settings even when a later live step fails.
        _liveSettings = settings;

        // Re-evaluate the Driver (kernel) protection intent after the change.
        try { _kernelLifecycle?.Evaluate(LifecycleTrigger.LiveIntentChanged); }
        catch (Exception ex) { _log.Error("[DriverLifecycle] Live intent application failed; the stored intent still applies at next start.", ex); }

        // Apply the new containment policy live: the on-demand flag gates isolation of confirmed
        // detections, the real-time flag gates the watcher's quarantine policy.
        try
        {
            // Each step sits in its own try block, so a failure here is logged and the
            // scheduled-scan step still runs. If the on-demand call throws, the real-time policy
            // is left unchanged.
            _quarantineService?.SetAutoQuarantine(settings.Quarantine.AutoQuarantine);
            // The null-conditional calls make each step a no-op when its service is absent, such
            // as the kernel lifecycle or either quarantine service.
            _realtimeQuarantineService?.SetAutoQuarantine(settings.Realtime.RealtimeAutoQuarantineEnabled);
            _log.Info($"[Quarantine] Containment policy applied live (on-demand auto-quarantine {(settings.Quarantine.AutoQuarantine ? "on" : "off")}, real-time {(settings.Realtime.RealtimeAutoQuarantineEnabled ? "on" : "off")}).");
        }
        catch (Exception ex)
        {
            _log.Error("[Quarantine] Live containment-policy update failed; the stored setting still applies at next start.", ex);
        }

        // Re-arm the scheduled scan with the new schedule settings.
        await ReconfigureScheduledScanAsync(settings.Scheduled).ConfigureAwait(false);
    }
}
