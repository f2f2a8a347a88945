/*
 * Declares the five settings operations of the control pipe. Each takes one request contract from
 * LanteLin.Contracts and a cancellation token, and completes with the response type of the same
 * name, so a caller awaits one command at a time.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Settings;

/// <summary>Settings commands of the control pipe: read, save, reset, export and import.</summary>
public interface ISettingsCommandHandler
{
    Task<GetSettingsResponse> GetAsync(GetSettingsRequest request, CancellationToken cancellationToken);
    Task<SaveSettingsResponse> SaveAsync(SaveSettingsRequest request, CancellationToken cancellationToken);
    Task<ResetSettingsResponse> ResetAsync(ResetSettingsRequest request, CancellationToken cancellationToken);
    Task<ExportSettingsResponse> ExportAsync(ExportSettingsRequest request, CancellationToken cancellationToken);
    Task<ImportSettingsResponse> ImportAsync(ImportSettingsRequest request, CancellationToken cancellationToken);
}
