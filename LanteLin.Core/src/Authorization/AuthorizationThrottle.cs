/*
 * Counts consecutive authorization failures per caller and imposes escalating cooldowns.
 * RecordFailure creates or updates a caller's state, Check only reads it, and RecordSuccess
 * deletes it, so the escalation stage persists until a success. Every member locks one gate around
 * the dictionary, whose keys ignore case and map a null identity to the empty string.
 */
using System.Linq;

namespace LanteLin.Core.Authorization;

public sealed class AuthorizationThrottle : IAuthorizationThrottle
{
    public const int FailuresBeforeCooldown = 5;
    private const int MaxTrackedCallers = 4096;

    /// <summary>
    /// Cooldown lengths by stage; the last entry repeats once reached, so the fourth and later
    /// cooldowns all last 15 minutes.
    /// </summary>
    private static readonly TimeSpan[] Stages =
    {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15),
    };

    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, State> _callers = new(StringComparer.OrdinalIgnoreCase);

    private sealed class State
    {
        public int ConsecutiveFailures;
        public int Stage;
        public DateTimeOffset? CooldownUntil;
        public DateTimeOffset LastSeen;
    }

    public AuthorizationThrottle(Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public ThrottleDecision Check(string callerIdentity)
    {
        var key = callerIdentity ?? string.Empty;
        lock (_gate)
        {
            if (!_callers.TryGetValue(key, out var state))
            {
                // Unknown callers are allowed without adding an entry, so checks alone never grow
                // the dictionary.
                return new ThrottleDecision(Allowed: true, RetryAfterUtc: null, FailedAttempts: 0);
            }

            state.LastSeen = _now();
            // Blocked only while now is strictly before the cooldown end; at exactly that instant
            // the caller is allowed again.
            if (state.CooldownUntil is { } until && _now() < until)
            {
                return new ThrottleDecision(Allowed: false, RetryAfterUtc: until, FailedAttempts: state.ConsecutiveFailures);
            }

            return new ThrottleDecision(Allowed: true, RetryAfterUtc: null, FailedAttempts: state.ConsecutiveFailures);
        }
    }

    public void RecordFailure(string callerIdentity)
    {
        var key = callerIdentity ?? string.Empty;
        lock (_gate)
        {
            if (!_callers.TryGetValue(key, out var state))
            {
                state = new State();
                _callers[key] = state;
            }

            state.LastSeen = _now();
            state.ConsecutiveFailures++;

            // Failures still count during an active cooldown, so five more restart it from now at
            // the next stage. Example: the fifth failure at stage 0 sets one minute and moves to
            // stage 1; the next five set two minutes.
            if (state.ConsecutiveFailures >= FailuresBeforeCooldown)
            {
                var stageIndex = Math.Min(state.Stage, Stages.Length - 1);
                state.CooldownUntil = _now() + Stages[stageIndex];
                state.Stage = Math.Min(state.Stage + 1, Stages.Length - 1);
                state.ConsecutiveFailures = 0;
            }

            EvictIfNeeded();
        }
    }

    public void RecordSuccess(string callerIdentity)
    {
        lock (_gate)
        {
            _callers.Remove(callerIdentity ?? string.Empty);
        }
    }

    public void ResetAll()
    {
        lock (_gate)
        {
            _callers.Clear();
        }
    }

    private void EvictIfNeeded()
    {
        if (_callers.Count <= MaxTrackedCallers)
        {
            return;
        }

        var now = _now();
        // Picks the least recently seen caller not in an active cooldown; if every caller is
        // cooling down, nothing is removed and the count stays over the limit.
        var victim = _callers
            .Where(kv => kv.Value.CooldownUntil is null || now >= kv.Value.CooldownUntil)
            .OrderBy(kv => kv.Value.LastSeen)
            .Select(kv => kv.Key)
            .FirstOrDefault();

        if (victim is not null)
        {
            _callers.Remove(victim);
        }
    }
}
