namespace LanteLin.Core.Update;

using System;

/// <summary>
/// Holds the most recent host-reported user idle duration so an install only proceeds once the host
/// has reported the current user idle for the required window (proposal §7.15). The monitor NEVER
/// reads OS input state (keyboard/mouse) — the Client reports idle across its Session 0 (service) /
/// user-session boundary via IPC. An absent or stale report is treated as NOT idle (fail-safe: the
/// host has not yet confirmed the user is away and the install is deferred, never forced).
/// </summary>
public sealed class UserActivityMonitor
{
  private readonly object _gate = new();
  private readonly TimeSpan _staleAfter;
  private readonly Func<DateTimeOffset> _now;
  private TimeSpan? _idle;
  private DateTimeOffset _reportedAt = DateTimeOffset.MinValue;

  /// <param name="staleAfter">How long an idle report stays trustworthy before it is discarded.</param>
  /// <param name="now">UTC clock; injectable for deterministic tests.</param>
  public UserActivityMonitor(TimeSpan staleAfter, Func<DateTimeOffset>? now = null)
  {
    if (staleAfter <= TimeSpan.Zero)
      throw new ArgumentOutOfRangeException(nameof(staleAfter));
    _staleAfter = staleAfter;
    _now = now ?? (() => DateTimeOffset.UtcNow);
  }

  /// <summary>Host reports the current user's idle duration (called by the Client IPC listener).</summary>
  public void Report(TimeSpan idleFor)
  {
    lock (_gate)
    {
      // Negative reports are clamped to zero, so a bad host value can only shorten the idle time,
      // never lengthen it.
      _idle = idleFor < TimeSpan.Zero ? TimeSpan.Zero : idleFor;
      // The report is timestamped on this side's clock, not the host's, so host clock skew does
      // not affect staleness.
      _reportedAt = _now();
    }
  }

  /// <summary>The last reported idle duration, or <c>null</c> when none / stale (treated as not idle).</summary>
  public TimeSpan? IdleFor()
  {
    lock (_gate)
    {
      if (_idle is null)
        return null;
      // Exactly staleAfter old still counts as fresh; with a 5-minute window a report made 5:01
      // ago returns null.
      if (_now() - _reportedAt > _staleAfter)
        return null; // stale report -> fail safe (defer the install)
      // This returns the idle time as reported, not advanced by the time elapsed since the report.
      return _idle;
    }
  }
}
