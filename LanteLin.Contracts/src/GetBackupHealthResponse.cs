/*
 * Response record wrapping exactly one BackupHealthDto, exposed through its Health property.
 */
namespace LanteLin.Contracts;

public sealed record GetBackupHealthResponse(BackupHealthDto Health);
