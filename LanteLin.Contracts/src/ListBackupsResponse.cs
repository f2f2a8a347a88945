/*
 * Response record exposing backups as a read-only list of BackupInfoDto entries.
 */
namespace LanteLin.Contracts;

public sealed record ListBackupsResponse(IReadOnlyList<BackupInfoDto> Backups);
