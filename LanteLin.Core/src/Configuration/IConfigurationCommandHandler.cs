/*
 * Declares four asynchronous configuration operations, each pairing its own request and response
 * type with a cancellation token. No shared state or call order is implied by the contract.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Configuration;

/// <summary>Configuration profiles: export, import, reset to defaults and compare.</summary>
public interface IConfigurationCommandHandler
{
    Task<ExportConfigurationResponse> ExportAsync(ExportConfigurationRequest request, CancellationToken cancellationToken);
    Task<ImportConfigurationResponse> ImportAsync(ImportConfigurationRequest request, CancellationToken cancellationToken);
    Task<ResetConfigurationResponse> ResetAsync(ResetConfigurationRequest request, CancellationToken cancellationToken);
    Task<CompareConfigurationResponse> CompareAsync(CompareConfigurationRequest request, CancellationToken cancellationToken);
}
