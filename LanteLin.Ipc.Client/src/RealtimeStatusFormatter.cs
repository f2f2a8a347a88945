/*
 * Builds the short one-line status texts shown for real-time protection from a status snapshot,
 * with each method reading its own fields.
 */
using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

public static class RealtimeStatusFormatter
{
    public static string State(RealtimeStatusDto status)
    {
        // Active and Degraded are reported whatever the enabled flag says; any other state uses
        // the flag to tell enabled-but-not-running from off.
        return status.MonitoringState switch
        {
            RealtimeMonitoringState.Active => "Real-time: On (monitoring)",
            RealtimeMonitoringState.Degraded => "Real-time: Degraded",
            _ => status.RealtimeEnabled ? "Real-time: Not running" : "Real-time: Off"
        };
    }

    /// <summary>
    /// Bytes are divided by 1024 for kilobytes, so 3072 bytes shows as 3 KB.
    /// </summary>
    public static string Queue(RealtimeStatusDto status) => $"Queue: {status.Metrics.QueueDepth} item(s), {status.Metrics.QueueBytes / 1024} KB";

    public static string Counts(RealtimeStatusDto status)
    {
        RealtimeMetricsDto m = status.Metrics;
        return $"Scanned: {m.ScansCompleted}   Threats: {m.ThreatsFound}   Suspicious: {m.SuspiciousEvents}   Behavior alerts: {m.BehaviorAlerts}";
    }

    /// <summary>
    /// A null status means no snapshot has been received yet.
    /// </summary>
    public static string AmsiState(RealtimeStatusDto? status) =>
        status is null ? "Script protection (AMSI): not read yet" : "Script protection (AMSI): " + status.AmsiState;
}
