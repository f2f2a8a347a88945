/*
 * Immutable request and response records for backing up a list of folders into a destination
 * directory, restoring a backup, and describing an existing backup.
 */
using System;
using System.Collections.Generic;

namespace LanteLin.Contracts
{
    public sealed record CreateBackupRequest(IReadOnlyList<string> Folders, string DestinationDir);

    /// <summary>
    /// SkippedCount defaults to zero, so callers may leave it out.
    /// </summary>
    public sealed record CreateBackupResponse(bool Success, string BackupPath, long SizeBytes, int FileCount, string? Error, int SkippedCount = 0);

    public sealed record RestoreBackupRequest(string BackupPath, string DestinationDir);

    public sealed record RestoreBackupResponse(bool Success, int FileCount, string Error);

    public sealed record BackupInfoDto(string Path, DateTimeOffset? CreatedUtc, long SizeBytes);
}
