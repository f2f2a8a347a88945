/*
 * Immutable request and response records for saving, resetting, exporting and importing settings,
 * plus one record describing an autostart entry.
 */
using System.Collections.Generic;

namespace LanteLin.Contracts;

public sealed record SaveSettingsRequest(SettingsDto Settings);
/// <summary>
/// Settings and Error are nullable, so a response can leave either out; Adjustments holds plain
/// string messages.
/// </summary>
public sealed record SaveSettingsResponse(bool Success, SettingsDto? Settings, IReadOnlyList<string> Adjustments, bool RestartRequired, string? Error);

public sealed record ResetSettingsRequest();
public sealed record ResetSettingsResponse(SettingsDto? Settings, bool RestartRequired);

public sealed record ExportSettingsRequest();
/// <summary>
/// Export returns the settings both as a JSON string and as a typed object.
/// </summary>
public sealed record ExportSettingsResponse(string Json, SettingsDto Settings);

public sealed record ImportSettingsRequest(string Json);
public sealed record ImportSettingsResponse(bool Success, SettingsDto? Settings, IReadOnlyList<string> Adjustments, bool RestartRequired, string? Error);

public sealed record AutostartEntryDto(string Source, string Location, string Name, string Command);
