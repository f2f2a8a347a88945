/*
 * Declares four asynchronous backup operations, each taking one request record from the contracts
 * namespace, returning its matching response record and accepting a cancellation token.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Backup;

/// <summary>Zip backup and restore of user-chosen folders, the backup list and readiness.</summary>
public interface IBackupCommandHandler
{
    Task<CreateBackupResponse> CreateBackupAsync(CreateBackupRequest request, CancellationToken cancellationToken);
    Task<RestoreBackupResponse> RestoreBackupAsync(RestoreBackupRequest request, CancellationToken cancellationToken);
    Task<ListBackupsResponse> ListBackupsAsync(ListBackupsRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Readiness is asked for through its own request record, in the same way as the other three
    /// operations.
    /// </summary>
    Task<GetBackupHealthResponse> GetBackupHealthAsync(GetBackupHealthRequest request, CancellationToken cancellationToken);
}
