/*
 * Immutable on/off switches for the five detection layers; none has an initializer, so every layer
 * starts disabled unless set.
 */
namespace LanteLin.Core.Settings;

/// <summary>
/// Włączenia poszczególnych stref detekcji silnika.
/// </summary>
public sealed record EngineSettings
{
    public bool ClamAvEnabled { get; init; }
    public bool YaraLiteEnabled { get; init; }
    public bool NativeYaraEnabled { get; init; }
    public bool HeuristicsEnabled { get; init; }
    public bool AmsiEnabled { get; init; }
}
