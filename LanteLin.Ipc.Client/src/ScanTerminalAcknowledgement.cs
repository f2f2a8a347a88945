using LanteLin.Contracts;

namespace LanteLin.Ipc.Client;

/// <summary>
/// The terminal-banner acknowledgement: which completed scan the user already
/// closed. Dismissal ACKNOWLEDGES the specific observed terminal job — a later
/// different terminal job is shown again (never permanently hidden). Pure state;
/// the caller owns one instance per enhanced-scan session.
/// </summary>
public sealed class ScanTerminalAcknowledgement
{
    /// <summary>
    /// Guid.Empty means nothing has been acknowledged; Acknowledge ignores it and ShouldPresent
    /// never shows an empty job id.
    /// </summary>
    private Guid _acknowledged;

    /// <summary>The terminal states that ship an outcome the user may re-read.</summary>
    public static bool IsTerminal(ScanState state) =>
        state is ScanState.Completed or ScanState.Failed or ScanState.Cancelled
                 or ScanState.Abandoned;

    /// <summary>
    /// Only the last acknowledged job is remembered; acknowledging job B makes an earlier job A
    /// presentable again.
    /// </summary>
    public bool ShouldPresent(ScanState state, Guid jobId) =>
        IsTerminal(state) && jobId != Guid.Empty && jobId != _acknowledged;

    public void Acknowledge(Guid jobId)
    {
        if (jobId != Guid.Empty)
            _acknowledged = jobId;
    }
}
