namespace LanteLin.Contracts;

/// <summary>
/// Reply to a FirewallRemediationRequestDto: the action and profile as applied, and the outcome's name.
/// </summary>
public sealed record ApplyFirewallRemediationResponse(string Action, string? Profile, string Outcome, string Message);
