using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Core.Settings;

/// <summary>JSON form of <see cref="AppSettings"/>, shared by the settings file and export/import.</summary>
public static class SettingsSerialization
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(AppSettings settings) => JsonSerializer.Serialize(settings, Options);

    /// <summary>Null when the text is not a settings document.</summary>
    public static AppSettings? TryDeserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<AppSettings>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}
