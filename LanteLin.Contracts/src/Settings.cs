/*
 * Immutable records that carry a flat snapshot of scan, real-time, engine, folder, theme and
 * schedule settings, plus a parameterless request and a response that pairs the snapshot with a
 * defaults flag and a list of adjustment strings.
 */
using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// The last three parameters default to false, so callers may omit them. Record equality compares
/// the two folder lists by reference, not by contents.
/// </summary>
public sealed record SettingsDto(
    int SchemaVersion,
    bool AutoQuarantine,
    bool RealtimeEnabled,
    bool RealtimeAutoQuarantineEnabled,
    bool ClamAvEnabled,
    bool YaraLiteEnabled,
    bool NativeYaraEnabled,
    bool HeuristicsEnabled,
    int ScanMaxDepth,
    long ScanMaxFiles,
    bool SkipLargeFiles,
    long MaxFileSizeBytes,
    IReadOnlyList<string> WatchedFolders,
    IReadOnlyList<string> ExcludedFolders,
    ThemeMode ThemeMode,
    bool ScheduledScanEnabled,
    ScheduleFrequency ScheduledFrequency,
    int ScheduledHour,
    int ScheduledMinute,
    DayOfWeek ScheduledDayOfWeek,
    int ScheduledDayOfMonth,
    ScanType ScheduledScanType,
    string? ScheduledCustomPath,
    bool ScheduledRunOnlyWhenIdle,
    bool RdapEnabled = false,
    bool AmsiEnabled = false,
    bool KernelActivationRequested = false);

/// <summary>
/// With no members, every instance of this record compares equal to every other.
/// </summary>
public sealed record GetSettingsRequest;

public sealed record GetSettingsResponse(
    SettingsDto Settings,
    bool UsedDefaults,
    IReadOnlyList<string> Adjustments);
