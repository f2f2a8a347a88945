using System.Linq;
using LanteLin.Contracts;

namespace LanteLin.Core.Settings;

/// <summary>
/// Bidirectional conversion between <see cref="SettingsDto"/> (the IPC shape) and
/// <see cref="AppSettings"/> (the persisted domain model). Keeping the mapping in one
/// place is what lets either side evolve later without re-plumbing every call site.
/// </summary>
public static class SettingsDtoMapper
{
    /// <summary>Converts persisted settings into their wire shape.</summary>
    public static SettingsDto ToDto(AppSettings s) => new(
        SchemaVersion: s.SchemaVersion,
        AutoQuarantine: s.Quarantine.AutoQuarantine,
        RealtimeEnabled: s.Realtime.RealtimeEnabled,
        RealtimeAutoQuarantineEnabled: s.Realtime.RealtimeAutoQuarantineEnabled,
        ClamAvEnabled: s.Engines.ClamAvEnabled,
        YaraLiteEnabled: s.Engines.YaraLiteEnabled,
        NativeYaraEnabled: s.Engines.NativeYaraEnabled,
        HeuristicsEnabled: s.Engines.HeuristicsEnabled,
        ScanMaxDepth: s.Scan.ScanMaxDepth,
        ScanMaxFiles: s.Scan.ScanMaxFiles,
        SkipLargeFiles: s.Scan.SkipLargeFiles,
        MaxFileSizeBytes: s.Scan.MaxFileSizeBytes,
        WatchedFolders: s.Realtime.WatchedFolders,
        ExcludedFolders: s.Realtime.ExcludedFolders,
        ThemeMode: s.Ui.ThemeMode,
        ScheduledScanEnabled: s.Scheduled.Enabled,
        ScheduledFrequency: s.Scheduled.Frequency,
        ScheduledHour: s.Scheduled.Hour,
        ScheduledMinute: s.Scheduled.Minute,
        ScheduledDayOfWeek: s.Scheduled.DayOfWeek,
        ScheduledDayOfMonth: s.Scheduled.DayOfMonth,
        ScheduledScanType: s.Scheduled.ScanType,
        ScheduledCustomPath: s.Scheduled.CustomPath,
        ScheduledRunOnlyWhenIdle: s.Scheduled.RunOnlyWhenIdle,
        RdapEnabled: s.WebProtection.RdapEnabled,
        AmsiEnabled: s.Engines.AmsiEnabled,
        KernelActivationRequested: s.KernelDriver.ActivationRequested);

    /// <summary>
    /// Merges a client-submitted settings subset over <paramref name="current"/> (the saved
    /// settings) and returns the full model to persist.
    /// <para>
    /// Fields the wire shape does not carry keep their saved values, so a save of any
    /// *other* field cannot silently reset them to built-in defaults.
    /// </para>
    /// </summary>
    public static AppSettings ToModel(SettingsDto d, AppSettings current)
    {
        // Both arguments are required; there is no fallback to defaults for a missing current
        // document.
        ArgumentNullException.ThrowIfNull(d);
        // The current document supplies every field the DTO does not carry, such as the cloud and
        // update settings.
        ArgumentNullException.ThrowIfNull(current);
        // A schema version of zero or below in the DTO is replaced by this build's version.
        return current with
        {
            SchemaVersion = d.SchemaVersion <= 0 ? SettingsDefaults.SchemaVersion : d.SchemaVersion,
            Scan = current.Scan with
            {
                ScanMaxDepth = d.ScanMaxDepth,
                ScanMaxFiles = d.ScanMaxFiles,
                SkipLargeFiles = d.SkipLargeFiles,
                MaxFileSizeBytes = d.MaxFileSizeBytes,
            },
            Engines = current.Engines with
            {
                ClamAvEnabled = d.ClamAvEnabled,
                YaraLiteEnabled = d.YaraLiteEnabled,
                NativeYaraEnabled = d.NativeYaraEnabled,
                HeuristicsEnabled = d.HeuristicsEnabled,
                AmsiEnabled = d.AmsiEnabled,
            },
            Realtime = current.Realtime with
            {
                RealtimeEnabled = d.RealtimeEnabled,
                RealtimeAutoQuarantineEnabled = d.RealtimeAutoQuarantineEnabled,
                WatchedFolders = (d.WatchedFolders ?? System.Array.Empty<string>()).ToArray(),
                ExcludedFolders = (d.ExcludedFolders ?? System.Array.Empty<string>()).ToArray(),
            },
            Quarantine = current.Quarantine with { AutoQuarantine = d.AutoQuarantine },
            Ui = current.Ui with { ThemeMode = d.ThemeMode },
            Scheduled = current.Scheduled with
            {
                Enabled = d.ScheduledScanEnabled,
                Frequency = d.ScheduledFrequency,
                Hour = d.ScheduledHour,
                Minute = d.ScheduledMinute,
                DayOfWeek = d.ScheduledDayOfWeek,
                DayOfMonth = d.ScheduledDayOfMonth,
                ScanType = d.ScheduledScanType,
                CustomPath = d.ScheduledCustomPath,
                RunOnlyWhenIdle = d.ScheduledRunOnlyWhenIdle,
            },
            WebProtection = current.WebProtection with { RdapEnabled = d.RdapEnabled },
            KernelDriver = current.KernelDriver with { ActivationRequested = d.KernelActivationRequested },
        };
    }
}
