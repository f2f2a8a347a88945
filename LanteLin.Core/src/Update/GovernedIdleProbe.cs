using LanteLin.Contracts;

namespace LanteLin.Core.Update;

/// <summary>
/// Decides whether heavy background work may run: idle
/// only when the injected probes report (a) user input idle >= threshold, (b) no
/// scan running, (c) no definitions update running, (d) no update in progress.
/// Fail-closed: a probe throw or unknown state reports NOT idle.
/// </summary>
public sealed class GovernedIdleProbe
{
    private readonly TimeSpan _userIdleThreshold;
    private readonly Func<TimeSpan?> _userIdleFor;
    private readonly Func<bool?> _scanRunning;
    private readonly Func<bool?> _definitionsUpdating;
    private readonly Func<bool?> _updateInProgress;

    public GovernedIdleProbe(TimeSpan userIdleThreshold, Func<TimeSpan?> userIdleFor,
        Func<bool?> scanRunning, Func<bool?> definitionsUpdating, Func<bool?> updateInProgress)
    {
        // A zero or negative threshold is rejected. It would let any reported idle time pass.
        if (userIdleThreshold <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(userIdleThreshold));
        }
        _userIdleThreshold = userIdleThreshold;
        _userIdleFor = userIdleFor ?? throw new ArgumentNullException(nameof(userIdleFor));
        _scanRunning = scanRunning ?? throw new ArgumentNullException(nameof(scanRunning));
        _definitionsUpdating = definitionsUpdating ?? throw new ArgumentNullException(nameof(definitionsUpdating));
        _updateInProgress = updateInProgress ?? throw new ArgumentNullException(nameof(updateInProgress));
    }

    public bool IsIdle()
    {
        try
        {
            // Probes run in order and stop at the first failing one, so later probes are not
            // called then.
            var idle = _userIdleFor();
            // Unknown idle time means not idle. Idle time equal to the threshold passes, so a
            // 5-minute threshold accepts exactly 5 minutes.
            if (idle is null || idle.Value < _userIdleThreshold) return false;
            // The check is != false, so an unknown state (null) blocks just like true.
            if (_scanRunning() != false) return false;
            if (_definitionsUpdating() != false) return false;
            if (_updateInProgress() != false) return false;
            return true;
        }
        catch
        {
            // Any probe exception reports not idle.
            return false;
        }
    }
}
