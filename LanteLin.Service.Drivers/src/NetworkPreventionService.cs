/*
 * Keeps the block rules and the enforcement switch as the record of truth and mirrors them into
 * the prevention driver through the client. Restore, the heartbeat and each command work under one
 * lock, so edits never interleave. An add is sent to the driver before it is held, so while
 * enforcing, a rule the driver refuses is never kept. Removals and expiries are dropped locally
 * first and then sent. ApplyAll rebuilds the whole driver table from the held rules when
 * enforcement is switched on or restored on.
 */
using System.Net;
using LanteLin.Contracts;
using LanteLin.Core.NetworkPrevention;
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Operator-approved network blocking. Holds the configured rules and the on/off switch,
/// refuses any address the safety allowlist protects, and mirrors the rules into the prevention
/// driver while enforcement is on and the driver is present (driver-gated). Every change is
/// audited and handed to <c>onChanged</c> so the host can persist it. The heartbeat expires
/// time-limited rules and keeps the driver's dead-man timer fed.
/// </summary>
public sealed class NetworkPreventionService : INetworkPreventionCommandHandler
{
    private readonly INetworkPreventionClient _client;
    private readonly ISafetyAllowlist _allowlist;
    private readonly TimeProvider _time;
    private readonly Action<string>? _audit;
    /// <summary>
    /// Cap on held rules, checked both when adding and when restoring.
    /// </summary>
    private readonly int _maxRules;
    private readonly Action<NetworkPreventionSnapshot>? _onChanged;
    private readonly object _lock = new();
    /// <summary>
    /// Held rules; one ANY rule here becomes two driver filters.
    /// </summary>
    private readonly List<NetworkBlockRule> _rules = new();
    private bool _enabled;

    public NetworkPreventionService(
        INetworkPreventionClient client,
        ISafetyAllowlist allowlist,
        TimeProvider? time = null,
        Action<string>? audit = null,
        int maxRules = 256,
        Action<NetworkPreventionSnapshot>? onChanged = null)
    {
        _client = client;
        _allowlist = allowlist;
        // Every expiry check and audit timestamp reads this provider, with the system clock as
        // default.
        _time = time ?? TimeProvider.System;
        _audit = audit;
        _maxRules = maxRules;
        _onChanged = onChanged;
    }

    /// <summary>Reloads the persisted switch and rules at start; expired and now-protected rules are dropped.</summary>
    public void Restore(bool enabled, IReadOnlyList<NetworkBlockRule> rules)
    {
        lock (_lock)
        {
            _enabled = enabled;
            _rules.Clear();
            var now = _time.GetUtcNow();
            foreach (var rule in rules)
            {
                // Checks run in order: already expired, now protected, then the cap. Rules past
                // the cap are dropped without an audit line, keeping the earliest ones.
                if (rule.ExpiresUtc is { } expires && expires <= now) continue;
                if (_allowlist.IsProtected(rule.RemoteAddress, out string reason))
                {
                    Audit($"restore skipped {rule.RuleId} {rule.RemoteAddress}: {reason}");
                    continue;
                }
                if (_rules.Count < _maxRules) _rules.Add(rule);
            }
            // Restore does not invoke onChanged; only the audit line records it.
            if (_enabled) ApplyAll();
            Audit($"restored enabled={_enabled} rules={_rules.Count}");
        }
    }

    /// <summary>Called by the host's 3-second timer. Never throws.</summary>
    public void Heartbeat()
    {
        try
        {
            lock (_lock)
            {
                var now = _time.GetUtcNow();
                // A rule expires once its expiry is at or before now; rules without an expiry
                // never do.
                var expired = _rules.Where(r => r.ExpiresUtc is { } e && e <= now).ToList();
                if (expired.Count > 0)
                {
                    // Local removal comes first and does not depend on the driver's answer below.
                    _rules.RemoveAll(expired.Contains);
                    if (_enabled) TryCommit(Array.Empty<NetworkBlockRule>(), expired);
                    foreach (var r in expired) Audit($"expired {r.RuleId} {r.RemoteAddress}");
                    // One change notification covers all rules expired in this tick.
                    Changed();
                }
                // The driver heartbeat goes out only while enforcement is on and the driver is
                // present.
                if (_enabled && _client.IsDriverAvailable()) _client.Heartbeat();
            }
        }
        catch
        {
        }
    }

    public Task<AddBlockRuleResponse> AddBlockRuleAsync(AddBlockRuleRequest request, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            // A protected address is refused with the allowlist's reason before it is even parsed.
            if (_allowlist.IsProtected(request.RemoteAddress, out string reason))
                return Refuse($"refused {request.RemoteAddress}: {reason}", reason);
            // Surrounding whitespace is trimmed; host names and anything else not a literal
            // address are refused.
            if (!IPAddress.TryParse(request.RemoteAddress.Trim(), out var address))
                return Refuse($"refused {request.RemoteAddress}: not an IP address", "Not a literal IP address.");
            if (request.RemotePort is < 0 or > 65535)
                return Refuse($"refused port {request.RemotePort}", "The port must be between 0 and 65535.");
            // A null protocol means TCP, and case and spaces are ignored: " any " becomes ANY.
            string protocol = (request.Protocol ?? "TCP").Trim().ToUpperInvariant();
            if (protocol is not ("TCP" or "UDP" or "ANY"))
                return Refuse($"refused protocol {request.Protocol}", "The protocol must be TCP, UDP or Any.");
            // Any direction other than Inbound, including null or misspelt values, becomes
            // Outbound.
            string direction = string.Equals(request.Direction?.Trim(), "Inbound", StringComparison.OrdinalIgnoreCase) ? "Inbound" : "Outbound";
            if (_rules.Count >= _maxRules)
                return Refuse("refused: rule table full", $"At most {_maxRules} rules can be held.");

            // Worked expiry: at 12:00:00 with TtlSeconds 300 the rule expires at 12:05:00; a null,
            // zero or negative TTL gives a rule that never expires.
            var now = _time.GetUtcNow();
            var rule = new NetworkBlockRule(
                Guid.NewGuid().ToString("N"),
                address.ToString(),
                request.RemotePort,
                protocol,
                direction,
                address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4",
                now,
                request.TtlSeconds is > 0 ? now.AddSeconds(request.TtlSeconds.Value) : null,
                string.IsNullOrWhiteSpace(request.Source) ? "Operator" : request.Source,
                request.Note);
            // While enforcing, the driver must accept the rule before it is held. Without a driver
            // TryCommit answers true, so the rule is held and reaches the driver later through
            // ApplyAll.
            if (_enabled && !TryCommit(new[] { rule }, Array.Empty<NetworkBlockRule>()))
                return Refuse($"refused {rule.RemoteAddress}: driver did not take the rule", "The prevention driver did not accept the rule.");
            _rules.Add(rule);
            Audit($"added {rule.RuleId} {rule.Direction} {rule.Protocol} {rule.RemoteAddress}:{rule.RemotePort} source={rule.Source}");
            Changed();
            return Task.FromResult(new AddBlockRuleResponse(true, null, rule));
        }
    }

    public Task<PreventionResultResponse> RemoveBlockRuleAsync(RemoveBlockRuleRequest request, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            // An unknown ID changes nothing and writes no audit line.
            var rule = _rules.FirstOrDefault(r => r.RuleId == request.RuleId);
            if (rule is null) return Result(false, "Rule not found.");
            _rules.Remove(rule);
            // The driver removal is attempted only while enforcing; the rule is already gone
            // locally whatever it answers.
            if (_enabled) TryCommit(Array.Empty<NetworkBlockRule>(), new[] { rule });
            Audit($"removed {rule.RuleId} {rule.RemoteAddress}");
            Changed();
            return Result(true, string.Empty);
        }
    }

    public Task<PreventionResultResponse> SetEnabledAsync(SetPreventionEnabledRequest request, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            // Switching off keeps the held rules, so turning enforcement back on reapplies all of
            // them through ApplyAll.
            _enabled = request.Enabled;
            if (_enabled) ApplyAll();
            else if (_client.IsDriverAvailable())
            {
                _client.SetEnabled(false);
                _client.ClearAll();
            }
            Audit($"enforcement {(_enabled ? "enabled" : "disabled")}");
            Changed();
            return Result(true, string.Empty);
        }
    }

    public Task<PreventionResultResponse> ClearAllAsync(ClearAllBlocksRequest request, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            _rules.Clear();
            // The driver table is cleared whether or not enforcement is on.
            if (_client.IsDriverAvailable()) _client.ClearAll();
            Audit("cleared all rules");
            Changed();
            return Result(true, string.Empty);
        }
    }

    public Task<GetPreventionStatusResponse> GetStatusAsync(GetPreventionStatusRequest request, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            PreventionStatus? driver = null;
            // A throwing status query is treated as no driver.
            try { driver = _client.GetStatus(); } catch { }
            var rules = _rules.ToList();
            // Without a driver, the local switch, count and rules are still reported on top of the
            // unavailable status.
            var status = driver is { } s
                ? new NetworkPreventionStatus(true, _enabled, NetworkEventCapability.LayerNames(s.CalloutMask), rules.Count,
                    s.ActiveFilters, s.Committed, s.Flushes, s.Rejected, rules, _enabled ? "Enforcing." : "Enforcement is off.")
                : NetworkPreventionStatus.Unavailable with { Enabled = _enabled, RuleCount = rules.Count, Rules = rules };
            return Task.FromResult(new GetPreventionStatusResponse(status));
        }
    }

    /// <summary>Replaces the driver's table with the configured rules and switches it on.</summary>
    private void ApplyAll()
    {
        if (!_client.IsDriverAvailable()) return;
        // Clearing first makes the driver table match the held rules exactly, with nothing left
        // from earlier commits.
        _client.ClearAll();
        _client.CommitBatch(_rules.SelectMany(ToSpecs).ToList(), Array.Empty<PreventionFilterSpec>());
        _client.SetEnabled(true);
    }

    /// <summary>True when the change reached the driver, or there is no driver to reach (driver-gated).</summary>
    private bool TryCommit(IReadOnlyList<NetworkBlockRule> adds, IReadOnlyList<NetworkBlockRule> removes)
    {
        // Having no driver counts as success, so changes are kept locally while it is absent.
        if (!_client.IsDriverAvailable()) return true;
        return _client.CommitBatch(adds.SelectMany(ToSpecs).ToList(), removes.SelectMany(ToSpecs).ToList());
    }

    /// <summary>One filter per protocol the driver knows: an "Any" rule gives a TCP and a UDP filter.</summary>
    private static IEnumerable<PreventionFilterSpec> ToSpecs(NetworkBlockRule rule)
    {
        // The driver takes a fixed 16-byte address: an IPv4 address fills the first four bytes and
        // the rest stay zero.
        var address = new byte[16];
        IPAddress.Parse(rule.RemoteAddress).GetAddressBytes().CopyTo(address, 0);
        // Protocol numbers 6 and 17 are TCP and UDP; any value other than UDP or ANY falls back to
        // TCP.
        ushort[] protocols = rule.Protocol switch { "UDP" => [17], "ANY" => [6, 17], _ => [6] };
        return protocols.Select(protocol => new PreventionFilterSpec
        {
            RemoteAddr = address,
            RemotePort = (ushort)rule.RemotePort,
            Protocol = protocol,
            Direction = rule.Direction == "Inbound" ? PreventionIoctl.DirInbound : PreventionIoctl.DirOutbound,
            IpVersion = rule.IpVersion == "IPv6" ? PreventionIoctl.IpV6 : PreventionIoctl.IpV4,
        });
    }

    private Task<AddBlockRuleResponse> Refuse(string auditLine, string error)
    {
        Audit(auditLine);
        return Task.FromResult(new AddBlockRuleResponse(false, error, null));
    }

    private static Task<PreventionResultResponse> Result(bool ok, string error) =>
        Task.FromResult(new PreventionResultResponse(ok, error));

    private void Changed()
    {
        // The callback gets a copy of the rules, and its exceptions are swallowed so a failing
        // hook cannot interrupt the command.
        try { _onChanged?.Invoke(new NetworkPreventionSnapshot(_enabled, _rules.ToList())); } catch { }
    }

    private void Audit(string line)
    {
        // Each line is prefixed with the round-trip ("o") timestamp from the injected clock; a
        // throwing sink is ignored.
        try { _audit?.Invoke($"{_time.GetUtcNow():o} {line}"); } catch { }
    }
}
