using System;
using System.Collections.Generic;
using LanteLin.Core.Settings;

namespace LanteLin.Core.Hosting;

/// <summary>
/// Builds the startup summary lines for the service: the mode, the settings path, the quarantine
/// root, the effective engines, the on-demand quarantine mode, the bounded-scan limits and the
/// real-time settings.
/// </summary>
public static class ServiceStartupReport
{
    /// <param name="usedDefaults">True when the settings file was absent/invalid and
    /// defaults are in force.</param>
    public static IReadOnlyList<string> Build(
        HostMode mode,
        string settingsPath,
        bool usedDefaults,
        ServiceRuntimeConfiguration runtime,
        string quarantineRoot)
    {
        ArgumentNullException.ThrowIfNull(runtime);

        var engines = new List<string>();
        if (runtime.EngineSelection.EnableClamAv) engines.Add("clamav");
        if (runtime.EngineSelection.EnableYara) engines.Add("yara");
        if (runtime.EngineSelection.EnableNativeYara) engines.Add("yara-native");
        if (runtime.EngineSelection.EnableHeuristics) engines.Add("heuristic");
        // With no engine enabled, the line still names the fake default rather than printing an
        // empty list.
        if (engines.Count == 0) engines.Add("fake (default)");

        return
        [
            $"Startup mode: {mode}",
            $"Settings path: {settingsPath}{(usedDefaults ? " (file missing/invalid → defaults)" : string.Empty)}",
            $"Quarantine root: {quarantineRoot}",
            $"Engines enabled: {string.Join(", ", engines)}",
            $"On-demand auto-quarantine: {(runtime.OnDemandAutoQuarantine ? "on" : "off")}",
            $"Scan limits: depth {runtime.ScanOptions.MaxDepth}, files {runtime.ScanOptions.MaxFiles}, " +
            $"skip-large {runtime.ScanOptions.SkipLargeFiles} (>{runtime.ScanOptions.MaxFileSizeBytes / (1024 * 1024)} MiB)",
            $"Real-time: {(runtime.Realtime.RealtimeEnabled ? "enabled" : "disabled")}, " +
            $"auto-quarantine {(runtime.Realtime.RealtimeAutoQuarantineEnabled ? "on" : "off")}, " +
            $"{runtime.Realtime.WatchedFolders.Count} watched folder(s)",
        ];
    }
}
