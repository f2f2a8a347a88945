/*
 * Request and response records for exporting, importing, resetting and comparing a configuration
 * profile; export returns the profile both as JSON text and as a record.
 */
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// ExportedUtc is a plain string, so its format is fixed wherever profiles are built.
/// </summary>
public sealed record ConfigurationProfileDto(
    int SchemaVersion, string ProductVersion, string ExportedUtc,
    SettingsDto Settings, IReadOnlyList<string> WebAllowlist, UsbPolicyDto UsbPolicy,
    NotificationRulesDto NotificationRules, IReadOnlyList<ScheduledTaskDto> ScheduledTasks,
    IReadOnlyList<ReportPackDto> ReportPacks);

/// <summary>
/// Carries no data; the type alone identifies the operation.
/// </summary>
public sealed record ExportConfigurationRequest;

public sealed record ExportConfigurationResponse(string Json, ConfigurationProfileDto Profile);

public sealed record ImportConfigurationRequest(string Json);

/// <summary>
/// Error is nullable, so a caller must check Success before relying on it.
/// </summary>
public sealed record ImportConfigurationResponse(bool Success, string? Error, IReadOnlyList<string> Applied);

public sealed record ResetConfigurationRequest;

public sealed record ResetConfigurationResponse(bool Success);

public sealed record CompareConfigurationRequest(string Json);

public sealed record CompareConfigurationResponse(IReadOnlyList<string> Differences, string? Error);
