/*
 * Declares the single asynchronous command that answers a threat dashboard request with its
 * response.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.ThreatDashboard;

/// <summary>The internal threat analytics dashboard.</summary>
public interface IThreatDashboardCommandHandler
{
    Task<GetThreatDashboardResponse> GetAsync(GetThreatDashboardRequest request, CancellationToken cancellationToken);
}
