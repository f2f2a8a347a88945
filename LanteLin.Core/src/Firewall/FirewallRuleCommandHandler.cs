/*
 * Passes a rule browser request straight to the query service and wraps the returned page in a
 * response; caching, filtering, paging and path reduction all happen in the query service.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Firewall;

/// <summary>Dispatches <c>GetFirewallRules</c> to <see cref="FirewallRuleQueryService"/>.</summary>
public sealed class FirewallRuleCommandHandler : IFirewallRuleCommandHandler
{
    private readonly FirewallRuleQueryService _query;

    public FirewallRuleCommandHandler(FirewallRuleQueryService query)
    {
        _query = query ?? throw new ArgumentNullException(nameof(query));
    }

    /// <inheritdoc />
    public async Task<GetFirewallRulesResponse> GetRulesAsync(GetFirewallRulesRequest request, CancellationToken cancellationToken)
        => new(await _query.QueryAsync(request, cancellationToken).ConfigureAwait(false));
}
