namespace LanteLin.Engines.Yara;

using LanteLin.Contracts;

/// <summary>
/// Opaque wire request sent to the native YARA worker: a neutral command name plus
/// an optional JSON payload.
/// </summary>
public sealed record NativeYaraRequest(
	NativeYaraCommand Command,
	string? PayloadJson);

/// <summary>
/// Reply to a NativeYaraRequest; when Success is false, Error carries the reason and PayloadJson
/// may be null.
/// </summary>
public sealed record NativeYaraResponse(
	bool Success,
	string? Error,
	string? PayloadJson);
