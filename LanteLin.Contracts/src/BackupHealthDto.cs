/*
 * Immutable record of backup count, optional last-backup time, total bytes, readiness and detail
 * text.
 */
namespace LanteLin.Contracts;

public sealed record BackupHealthDto(
    int Count,
    DateTimeOffset? LastBackupUtc,
    long TotalSizeBytes,
    string Readiness,
    string Detail);
