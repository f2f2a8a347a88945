/*
 * Declares the four installed-software inventory operations: reading the inventory, listing
 * changes, and accepting or resetting the baseline those changes are measured against. Each pairs
 * a request record with its own response type and takes a cancellation token.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.AppInventory;

/// <summary>Core boundary for the installed-software inventory and its baseline-aware change detection.</summary>
public interface IApplicationInventoryCommandHandler
{
    Task<GetSoftwareInventoryResponse> GetInventoryAsync(GetSoftwareInventoryRequest request, CancellationToken cancellationToken);
    Task<GetSoftwareChangesResponse> GetChangesAsync(GetSoftwareChangesRequest request, CancellationToken cancellationToken);
    Task<AcceptSoftwareBaselineResponse> AcceptBaselineAsync(AcceptSoftwareBaselineRequest request, CancellationToken cancellationToken);
    Task<ResetSoftwareBaselineResponse> ResetBaselineAsync(ResetSoftwareBaselineRequest request, CancellationToken cancellationToken);
}
