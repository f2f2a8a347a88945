using System.Text.Json;

namespace LanteLin.Contracts;

/// <summary>
/// The JSON settings shared by both ends of the control pipe and by the service's JSON stores: property names as
/// declared, enums as numbers, one line per document.
/// </summary>
public static class IpcJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.General);

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Null or empty input gives default.</summary>
    public static T? Deserialize<T>(string? json) =>
        string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, Options);
}
