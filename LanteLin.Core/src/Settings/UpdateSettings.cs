/*
 * Immutable update options, defaulting to the "stable" channel with auto-check on.
 */
namespace LanteLin.Core.Settings;

public sealed record UpdateSettings
{
    public string Channel { get; init; } = "stable";
    public bool AutoCheck { get; init; } = true;
}
