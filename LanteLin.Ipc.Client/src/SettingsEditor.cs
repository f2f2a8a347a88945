/*
 * Holds an editable copy of the service settings. Load copies the fields of a SettingsDto, turns
 * both folder lists into newline-separated text, and marks the copy as observed. ToDto refuses to
 * run until that has happened. It then builds a new SettingsDto, splits the text back into trimmed
 * lists, and normalises the schema version and custom path. The two static helpers do the
 * list-to-text conversion and can also be used on their own.
 */
using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>
/// The editable working copy of the service settings: scan depth and size caps, the protection
/// toggles (AMSI, real-time protection, heuristics, the optional engines), automatic quarantine
/// and real-time auto-quarantine, the theme, the watched and excluded locations, the schedule,
/// and the RDAP lookup. Load it from the service before turning it back into a settings object.
/// </summary>
public sealed class SettingsEditor
{
    /// <summary>
    /// ToDto sends a value of zero or below as 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public bool AutoQuarantine { get; set; }
    public bool RealtimeEnabled { get; set; }
    public bool RealtimeAutoQuarantineEnabled { get; set; }
    public bool ClamAvEnabled { get; set; }
    public bool YaraLiteEnabled { get; set; }
    public bool NativeYaraEnabled { get; set; }
    public bool HeuristicsEnabled { get; set; }
    public bool AmsiEnabled { get; set; }
    public int ScanMaxDepth { get; set; } = 32;
    public long ScanMaxFiles { get; set; } = 1_000_000L;
    public bool SkipLargeFiles { get; set; } = true;
    /// <summary>
    /// The default cap is 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = 64L * 1024L * 1024L;
    /// <summary>
    /// Holds one folder per line; ToDto splits on CR or LF, so either line ending works.
    /// </summary>
    public string WatchedFoldersText { get; set; } = string.Empty;
    public string ExcludedFoldersText { get; set; } = string.Empty;
    public ThemeMode ThemeMode { get; set; } = ThemeMode.OperatingSystem;
    public bool ScheduledScanEnabled { get; set; }
    public ScheduleFrequency ScheduledFrequency { get; set; } = ScheduleFrequency.Daily;
    /// <summary>
    /// With ScheduledMinute at its default of 0, the default time is 02:00.
    /// </summary>
    public int ScheduledHour { get; set; } = 2;
    public int ScheduledMinute { get; set; }
    public DayOfWeek ScheduledDayOfWeek { get; set; } = DayOfWeek.Monday;
    public int ScheduledDayOfMonth { get; set; } = 1;
    public ScanType ScheduledScanType { get; set; } = ScanType.Quick;
    public string ScheduledCustomPath { get; set; } = string.Empty;
    public bool ScheduledRunOnlyWhenIdle { get; set; }
    public bool RdapEnabled { get; set; }
    public bool KernelActivationRequested { get; set; }

    /// <summary>
    /// Only Load sets this and nothing clears it, so after one successful load ToDto keeps working
    /// through later edits.
    /// </summary>
    public bool HasObservedSettings { get; private set; }

    public void Load(SettingsDto dto)
    {
        // Throws before any property changes, so a null argument leaves the previous copy and the
        // observed flag untouched.
        ArgumentNullException.ThrowIfNull(dto);
        SchemaVersion = dto.SchemaVersion;
        AutoQuarantine = dto.AutoQuarantine;
        RealtimeEnabled = dto.RealtimeEnabled;
        RealtimeAutoQuarantineEnabled = dto.RealtimeAutoQuarantineEnabled;
        ClamAvEnabled = dto.ClamAvEnabled;
        YaraLiteEnabled = dto.YaraLiteEnabled;
        NativeYaraEnabled = dto.NativeYaraEnabled;
        HeuristicsEnabled = dto.HeuristicsEnabled;
        AmsiEnabled = dto.AmsiEnabled;
        ScanMaxDepth = dto.ScanMaxDepth;
        ScanMaxFiles = dto.ScanMaxFiles;
        SkipLargeFiles = dto.SkipLargeFiles;
        MaxFileSizeBytes = dto.MaxFileSizeBytes;
        WatchedFoldersText = FoldersToText(dto.WatchedFolders);
        ExcludedFoldersText = FoldersToText(dto.ExcludedFolders);
        ThemeMode = dto.ThemeMode;
        ScheduledScanEnabled = dto.ScheduledScanEnabled;
        ScheduledFrequency = dto.ScheduledFrequency;
        ScheduledHour = dto.ScheduledHour;
        ScheduledMinute = dto.ScheduledMinute;
        ScheduledDayOfWeek = dto.ScheduledDayOfWeek;
        ScheduledDayOfMonth = dto.ScheduledDayOfMonth;
        ScheduledScanType = dto.ScheduledScanType;
        // A null custom path is held as empty text, and ToDto turns blank text back into null.
        ScheduledCustomPath = dto.ScheduledCustomPath ?? string.Empty;
        ScheduledRunOnlyWhenIdle = dto.ScheduledRunOnlyWhenIdle;
        RdapEnabled = dto.RdapEnabled;
        KernelActivationRequested = dto.KernelActivationRequested;
        HasObservedSettings = true;
    }

    public SettingsDto ToDto()
    {
        // Without a prior Load the properties hold only the class defaults, so saving is refused
        // with InvalidOperationException.
        if (!HasObservedSettings)
        {
            throw new InvalidOperationException(
                "Settings have not been loaded from the service, so there is nothing observed to save. Load the current settings first.");
        }

        // Arguments are positional and must follow SettingsDto's constructor order, which differs
        // from this class's property order: AmsiEnabled is passed near the end, after RdapEnabled.
        return new SettingsDto(
            SchemaVersion <= 0 ? 1 : SchemaVersion,
            AutoQuarantine,
            RealtimeEnabled,
            RealtimeAutoQuarantineEnabled,
            ClamAvEnabled,
            YaraLiteEnabled,
            NativeYaraEnabled,
            HeuristicsEnabled,
            ScanMaxDepth,
            ScanMaxFiles,
            SkipLargeFiles,
            MaxFileSizeBytes,
            TextToFolders(WatchedFoldersText),
            TextToFolders(ExcludedFoldersText),
            ThemeMode,
            ScheduledScanEnabled,
            ScheduledFrequency,
            ScheduledHour,
            ScheduledMinute,
            ScheduledDayOfWeek,
            ScheduledDayOfMonth,
            ScheduledScanType,
            string.IsNullOrWhiteSpace(ScheduledCustomPath) ? null : ScheduledCustomPath.Trim(),
            ScheduledRunOnlyWhenIdle,
            RdapEnabled,
            AmsiEnabled,
            KernelActivationRequested);
    }

    /// <summary>
    /// Joins the entries with Environment.NewLine; a null list and an empty list both give empty
    /// text.
    /// </summary>
    public static string FoldersToText(IReadOnlyList<string>? folders)
    {
        return folders is null ? string.Empty : string.Join(Environment.NewLine, folders);
    }

    /// <summary>
    /// Splits on CR and LF, trims each entry and drops empty ones. For example, " C:\A ", then a
    /// blank line, then "D:\B" yields the two entries C:\A and D:\B. Null or whitespace-only text
    /// returns an empty array.
    /// </summary>
    public static IReadOnlyList<string> TextToFolders(string? text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
