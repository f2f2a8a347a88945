/*
 * Turns disk, battery and performance readings into a score from 0 to 100, a rating word and
 * plain-language findings. Compute starts at 100, subtracts a fixed penalty for each issue, clamps
 * the result and maps it through Rate. The handler gathers readings from the provider once per
 * request, scores them, and returns the readings and the score in one report.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.DeviceHealth;

/// <summary>Combines disk/battery/performance into a 0–100 health score + "rate my PC" + plain-language findings.</summary>
public static class DeviceHealthScore
{
    public static (int Score, string Rate, IReadOnlyList<string> Findings) Compute(
        IReadOnlyList<DiskHealthDto> disks, BatteryHealthDto battery, PerformanceHealthDto perf)
    {
        var findings = new List<string>();
        var score = 100;

        foreach (var d in disks ?? Array.Empty<DiskHealthDto>())
        {
            // A predicted failure costs 40 and skips the status check; any other status except OK
            // or Unknown (case-insensitive) costs 20, and penalties add up across disks.
            if (d.PredictiveFailure) { score -= 40; findings.Add($"Disk '{d.Model}' reports a predicted failure — back up now."); }
            else if (!string.Equals(d.Status, "OK", StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(d.Status, "Unknown", StringComparison.OrdinalIgnoreCase))
            { score -= 20; findings.Add($"Disk '{d.Model}' status: {d.Status}."); }
        }

        // A null or absent battery, or negative wear, skips the battery penalty; wear of 80% or
        // more costs 25, and 50 to 79 costs 15.
        if (battery is { Present: true, WearPercent: >= 0 })
        {
            if (battery.WearPercent >= 80) { score -= 25; findings.Add($"Battery wear is high ({battery.WearPercent}%)."); }
            else if (battery.WearPercent >= 50) { score -= 15; findings.Add($"Battery is moderately worn ({battery.WearPercent}%)."); }
        }

        if (perf is not null)
        {
            if (perf.CpuLoadPercent >= 90) { score -= 10; findings.Add($"CPU load is very high ({perf.CpuLoadPercent}%)."); }
            if (perf.RamUsedPercent >= 90) { score -= 10; findings.Add($"Memory pressure is high ({perf.RamUsedPercent}% used)."); }
            // SystemDriveFreePercent: -1 = "unknown" sentinel, so only penalize a reading that's actually a number.
            var free = perf.SystemDriveFreePercent;
            if (free >= 0 && free < 10) { score -= 15; findings.Add($"System drive is nearly full ({perf.SystemDriveFreePercent}% free)."); }
        }

        // The clamp matters once penalties pass 100, e.g. two failing disks (80) plus a worn
        // battery (25) give -5, clamped to 0.
        score = Math.Clamp(score, 0, 100);
        if (findings.Count == 0) findings.Add("No device-health issues detected.");
        return (score, Rate(score), findings);
    }

    /// <summary>
    /// For example, a score of 75 rates Good and 49 rates Poor.
    /// </summary>
    public static string Rate(int score) => score >= 85 ? "Excellent" : score >= 70 ? "Good" : score >= 50 ? "Fair" : "Poor";
}

/// <summary>Read-only device health report (disk / battery / performance) + the 0–100 score.</summary>
public sealed class DeviceHealthCommandHandler : IDeviceHealthCommandHandler
{
    private readonly IDeviceHealthProvider _provider;

    public DeviceHealthCommandHandler(IDeviceHealthProvider provider)
        => _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    public Task<GetDeviceHealthResponse> GetAsync(GetDeviceHealthRequest request, CancellationToken cancellationToken)
    {
        var (disks, battery, perf) = _provider.Gather();
        var (score, rate, findings) = DeviceHealthScore.Compute(disks, battery, perf);
        return Task.FromResult(new GetDeviceHealthResponse(new DeviceHealthDto(score, rate, disks, battery, perf, findings)));
    }
}
