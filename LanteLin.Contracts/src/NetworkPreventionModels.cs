using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

/// <summary>
/// One dynamic WFP block rule, as the kernel driver holds it.
/// A rule carries an optional expiry time, the source that asked for it
/// and a free-text note.
/// </summary>
public sealed record NetworkBlockRule(
    string RuleId,
    string RemoteAddress,
    int RemotePort,
    string Protocol,
    string Direction,
    string IpVersion,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? ExpiresUtc,
    string Source,
    string? Note
);

/// <summary>
/// Status of the network prevention driver: whether it is loaded and
/// enabled, which layers it registered, its counters and current rules.
/// </summary>
public sealed record NetworkPreventionStatus(
    bool DriverAvailable,
    bool Enabled,
    IReadOnlyList<string> RegisteredLayers,
    int RuleCount,
    uint ActiveFilters,
    ulong Committed,
    ulong Flushes,
    ulong Rejected,
    IReadOnlyList<NetworkBlockRule> Rules,
    string Note)
{
    /// <summary>
    /// Shared instance for when the driver is not loaded: every flag is false, every counter is
    /// zero and both lists are empty, so callers can read the fields without null checks. RuleCount
    /// stays equal to the length of Rules.
    /// </summary>
    public static readonly NetworkPreventionStatus Unavailable = new(
        DriverAvailable: false,
        Enabled: false,
        RegisteredLayers: Array.Empty<string>(),
        RuleCount: 0,
        ActiveFilters: 0,
        Committed: 0,
        Flushes: 0,
        Rejected: 0,
        Rules: Array.Empty<NetworkBlockRule>(),
        Note: "Network prevention driver not loaded.");
}

/// <summary>
/// Request to block one remote IP+port via WFP, with an optional
/// time-to-live in seconds.
/// </summary>
public sealed record AddBlockRuleRequest(
    string RemoteAddress,
    int RemotePort,
    string Protocol,
    string Direction,
    string IpVersion,
    int? TtlSeconds,
    string? Source,
    string? Note);

/// <summary>
/// Result of an add request. The shown code does not enforce how Ok, Error and Rule go together; in
/// this shape a rejected request would carry an Error and leave Rule null.
/// </summary>
public sealed record AddBlockRuleResponse(
    bool Ok,
    string? Error,
    NetworkBlockRule? Rule);
