/*
 * Immutable snapshot of the clamd connection; Unknown is the shared placeholder used before any
 * check.
 */
namespace LanteLin.Engines.ClamAv;
public sealed record ClamdHealth(ClamdConnectionState State, string? Version, string Message, bool TimedOut = false)
{
    public static ClamdHealth Unknown { get; } = new(ClamdConnectionState.Unknown, null, "not checked");
    public bool IsAvailable => State == ClamdConnectionState.Available;
}
