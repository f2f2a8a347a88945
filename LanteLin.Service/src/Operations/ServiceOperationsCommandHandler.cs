using LanteLin.Contracts;
using LanteLin.Core.DeviceHealth;
using LanteLin.Core.Diagnostics;
using LanteLin.Core.Licensing;
using LanteLin.Core.Operations;
using LanteLin.Core.Remediation;
using LanteLin.Core.Scheduling2;
using LanteLin.Core.SystemSecurity;
using LanteLin.Core.ThreatDashboard;
using LanteLin.Core.Timeline;

namespace LanteLin.Service.Operations;

/// <summary>
/// The admin console's read-only overview, gathered from the handlers that own each fact. A part
/// that fails or is not wired yet shows its empty value (0, "Unknown", "None") and the rest still
/// come through.
/// </summary>
public sealed class ServiceOperationsCommandHandler : IOperationsCommandHandler
{
    /// <summary>Timeline events newer than this count as recent.</summary>
    private static readonly TimeSpan RecentWindow = TimeSpan.FromHours(24);

    private readonly ILicenseCommandHandler _license;
    private readonly ISystemSecurityCommandHandler _systemSecurity;
    private readonly IDeviceHealthCommandHandler _deviceHealth;
    private readonly IProductHealthCommandHandler _productHealth;
    private readonly IRemediationCommandHandler? _remediation;
    private readonly IThreatDashboardCommandHandler _threatDashboard;
    private readonly ITimelineCommandHandler? _timeline;
    private readonly IUnifiedSchedulerHandler _scheduler;

    public ServiceOperationsCommandHandler(
        ILicenseCommandHandler license, ISystemSecurityCommandHandler systemSecurity, IDeviceHealthCommandHandler deviceHealth,
        IProductHealthCommandHandler productHealth, IRemediationCommandHandler? remediation, IThreatDashboardCommandHandler threatDashboard,
        ITimelineCommandHandler? timeline, IUnifiedSchedulerHandler scheduler)
    {
        _license = license;
        _systemSecurity = systemSecurity;
        _deviceHealth = deviceHealth;
        _productHealth = productHealth;
        _remediation = remediation;
        _threatDashboard = threatDashboard;
        _timeline = timeline;
        _scheduler = scheduler;
    }

    public async Task<GetOperationsOverviewResponse> GetOverviewAsync(GetOperationsOverviewRequest request, CancellationToken cancellationToken)
    {
        // Parts are read one after another. Each failure gives only that part's fallback.
        var ct = cancellationToken;
        var edition = await Try(async () => EditionName.Of((await _license.GetAsync(new GetLicenseInfoRequest(), ct).ConfigureAwait(false)).Info.Edition), "Unknown").ConfigureAwait(false);
        var posture = await Try(async () => (await _systemSecurity.GetSecurityPostureAsync(new GetSecurityPostureRequest(), ct).ConfigureAwait(false)).Posture, null).ConfigureAwait(false);
        // The cast to int? lets null stand for a failed read, which becomes 0 in the response.
        var device = await Try(async () => (int?)(await _deviceHealth.GetAsync(new GetDeviceHealthRequest(), ct).ConfigureAwait(false)).Health.Score, null).ConfigureAwait(false);
        var health = await Try(async () => (await _productHealth.GetHealthAsync(new GetProductHealthRequest(), ct).ConfigureAwait(false)).Health.Overall, "Unknown").ConfigureAwait(false);
        // Remediation and timeline may be absent. They then report 0 without being called.
        var open = _remediation is null ? 0
            : await Try(async () => (await _remediation.GetAsync(new GetRemediationCenterRequest(), ct).ConfigureAwait(false)).Remediation.OpenCount, 0).ConfigureAwait(false);
        var dashboard = await Try(async () => (await _threatDashboard.GetAsync(new GetThreatDashboardRequest(), ct).ConfigureAwait(false)).Dashboard, null).ConfigureAwait(false);
        // The cutoff is fixed once, so every timeline event is compared against the same instant.
        var since = DateTimeOffset.UtcNow - RecentWindow;
        var recent = _timeline is null ? 0
            : await Try(async () => (await _timeline.GetTimelineAsync(new GetSecurityTimelineRequest(), ct).ConfigureAwait(false)).Events.Count(e => e.TimestampUtc >= since), 0).ConfigureAwait(false);
        // Disabled tasks and tasks with no next run are ignored. With none left, the title is
        // "None" and the time is null.
        var next = await Try(async () => (await _scheduler.GetTasksAsync(new GetScheduledTasksRequest(), ct).ConfigureAwait(false)).Tasks
            .Where(t => t.Enabled && t.NextRunUtc is not null).OrderBy(t => t.NextRunUtc).FirstOrDefault(), null).ConfigureAwait(false);

        return new GetOperationsOverviewResponse(new OperationsOverviewDto(
            edition, posture?.Score ?? 0, posture?.Rating ?? "Unknown", device ?? 0, health,
            open, dashboard?.TotalDetections ?? 0, dashboard?.BlockedDomains ?? 0, recent,
            next?.Title ?? "None", next?.NextRunUtc));
    }

    private static async Task<T> Try<T>(Func<Task<T>> read, T fallback)
    {
        try
        {
            // Cancellation is rethrown rather than turned into a fallback, so a cancelled request
            // ends the whole overview.
            return await read().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return fallback;
        }
    }
}
