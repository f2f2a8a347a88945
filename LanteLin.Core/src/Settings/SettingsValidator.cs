/*
 * Normalises a settings record without mutating it: every result is built with record
 * with-expressions. A null input becomes SettingsDefaults.Create(). Each null section becomes a
 * newly constructed instance and gets a note. Selected numeric fields are clamped into
 * floor..ceiling ranges from SettingsDefaults, with a note when a value moves. Null lists and
 * strings, a blank update channel and a non-positive schema version are filled in without any
 * note, so adjustments lists only section replacements and clamps.
 */
namespace LanteLin.Core.Settings;

/// <summary>
/// Bounds a settings document to the floors and ceilings in <see cref="SettingsDefaults"/> and
/// replaces missing sections with their defaults. Every changed value is named in the adjustments.
/// </summary>
public static class SettingsValidator
{
    /// <summary>
    /// Discards the notes. JsonSettingsStore uses this overload to validate its defaults.
    /// </summary>
    public static AppSettings Validate(AppSettings settings) => Validate(settings, out _);

    public static AppSettings Validate(AppSettings settings, out IReadOnlyList<string> adjustments)
    {
        var notes = new List<string>();
        var s = settings ?? SettingsDefaults.Create();
        // These seven sections are resolved before the with-expression below, because each is then
        // used as the base of its own with-expression and needs a non-null instance. Their
        // missing-section notes therefore come before every clamp note in the list.
        var scan = Section(s.Scan, "Scan", notes);
        var realtime = Section(s.Realtime, "Realtime", notes);
        var scheduled = Section(s.Scheduled, "Scheduled", notes);
        var wifi = Section(s.Wifi, "Wifi", notes);
        var cloud = Section(s.CloudProtection, "CloudProtection", notes);
        var prevention = Section(s.NetworkPrevention, "NetworkPrevention", notes);
        var update = Section(s.Update, "Update", notes);

        // The remaining sections are resolved inline in initializer order, so their notes
        // interleave with the clamp notes.
        var result = s with
        {
            SchemaVersion = s.SchemaVersion <= 0 ? SettingsDefaults.SchemaVersion : s.SchemaVersion,
            Scan = scan with
            {
                ScanMaxDepth = Clamp(scan.ScanMaxDepth, SettingsDefaults.ScanMaxDepthFloor, SettingsDefaults.ScanMaxDepthCeiling, "Scan.ScanMaxDepth", notes),
                ScanMaxFiles = Clamp(scan.ScanMaxFiles, SettingsDefaults.ScanMaxFilesFloor, SettingsDefaults.ScanMaxFilesCeiling, "Scan.ScanMaxFiles", notes),
                MaxFileSizeBytes = Clamp(scan.MaxFileSizeBytes, SettingsDefaults.MaxFileSizeBytesFloor, SettingsDefaults.MaxFileSizeBytesCeiling, "Scan.MaxFileSizeBytes", notes),
            },
            Engines = Section(s.Engines, "Engines", notes),
            Quarantine = Section(s.Quarantine, "Quarantine", notes),
            Realtime = realtime with
            {
                WatchedFolders = realtime.WatchedFolders ?? SettingsDefaults.DefaultWatchedFolders(),
                ExcludedFolders = realtime.ExcludedFolders ?? [],
            },
            Ui = Section(s.Ui, "Ui", notes),
            Scheduled = scheduled with
            {
                Hour = Clamp(scheduled.Hour, SettingsDefaults.ScheduledHourFloor, SettingsDefaults.ScheduledHourCeiling, "Scheduled.Hour", notes),
                Minute = Clamp(scheduled.Minute, SettingsDefaults.ScheduledMinuteFloor, SettingsDefaults.ScheduledMinuteCeiling, "Scheduled.Minute", notes),
                DayOfMonth = Clamp(scheduled.DayOfMonth, SettingsDefaults.ScheduledDayOfMonthFloor, SettingsDefaults.ScheduledDayOfMonthCeiling, "Scheduled.DayOfMonth", notes),
                CustomPath = scheduled.CustomPath ?? "",
            },
            Startup = Section(s.Startup, "Startup", notes),
            Wifi = wifi with
            {
                MonitoringIntervalSeconds = Clamp(wifi.MonitoringIntervalSeconds, SettingsDefaults.WifiMonitoringIntervalFloor, SettingsDefaults.WifiMonitoringIntervalCeiling, "Wifi.MonitoringIntervalSeconds", notes),
            },
            WebProtection = Section(s.WebProtection, "WebProtection", notes),
            CloudProtection = cloud with
            {
                Endpoint = cloud.Endpoint ?? "",
                LookupTimeoutSeconds = Clamp(cloud.LookupTimeoutSeconds, SettingsDefaults.CloudLookupTimeoutFloor, SettingsDefaults.CloudLookupTimeoutCeiling, "CloudProtection.LookupTimeoutSeconds", notes),
                CacheTtlHours = Clamp(cloud.CacheTtlHours, SettingsDefaults.CloudCacheTtlFloor, SettingsDefaults.CloudCacheTtlCeiling, "CloudProtection.CacheTtlHours", notes),
            },
            DarkWeb = Section(s.DarkWeb, "DarkWeb", notes),
            NetworkPrevention = prevention with { Rules = prevention.Rules ?? [] },
            BehaviorMonitor = Section(s.BehaviorMonitor, "BehaviorMonitor", notes),
            KernelDriver = Section(s.KernelDriver, "KernelDriver", notes),
            Update = update with { Channel = string.IsNullOrWhiteSpace(update.Channel) ? SettingsDefaults.UpdateChannel : update.Channel },
        };

        // One list collects every note, and it is handed back as is. It is empty when nothing was
        // replaced or clamped.
        adjustments = notes;
        return result;
    }

    /// <summary>
    /// A replacement comes from the section type's parameterless constructor, not from values
    /// looked up in SettingsDefaults. An existing section is returned as the same instance.
    /// </summary>
    private static T Section<T>(T? section, string name, List<string> notes) where T : class, new()
    {
        if (section is not null)
        {
            return section;
        }

        notes.Add($"{name}: missing section replaced by defaults.");
        return new T();
    }

    /// <summary>
    /// Uses only CompareTo, so it works for int, long or any other comparable type. For example,
    /// with bounds 1..10, an input of 0 becomes 1 and 15 becomes 10, each with a note naming the
    /// field, the old value, the range and the new value.
    /// </summary>
    private static T Clamp<T>(T value, T floor, T ceiling, string name, List<string> notes) where T : IComparable<T>
    {
        var clamped = value.CompareTo(floor) < 0 ? floor : value.CompareTo(ceiling) > 0 ? ceiling : value;
        // A note is added only when the value actually moved, so in-range values leave the list
        // untouched.
        if (clamped.CompareTo(value) != 0)
        {
            notes.Add($"{name}: {value} is outside {floor}..{ceiling}; using {clamped}.");
        }

        return clamped;
    }
}
