/*
 * Immutable records carrying the requests and results for temp-file cleanup, large-file and
 * duplicate-file searches, and a maintenance summary; they hold data only and have no behavior of
 * their own.
 */
using System.Collections.Generic;

namespace LanteLin.Contracts;

public sealed record CleanTempFilesResponse(
    bool   Success,
    long   BytesFreed,
    int    FilesDeleted,
    int    Skipped,
    string Error);

public sealed record LargeFileDto(string Path, long SizeBytes);

/// <summary>
/// Top defaults to 50 when a caller leaves it out.
/// </summary>
public sealed record FindLargeFilesRequest(string Folder, int Top = 50);

public sealed record FindLargeFilesResponse(
    IReadOnlyList<LargeFileDto> Files,
    bool                        Truncated,
    string                      Error);

/// <summary>
/// Each group carries one hash and one byte size alongside a list of paths.
/// </summary>
public sealed record DuplicateGroupDto(string Hash, long SizeBytes, IReadOnlyList<string> Paths);

public sealed record FindDuplicateFilesRequest(string Folder);

public sealed record FindDuplicateFilesResponse(
    IReadOnlyList<DuplicateGroupDto> Groups,
    bool                             Truncated,
    string                           Error);

/// <summary>
/// It has no members, so under record value equality every instance compares equal to every other.
/// </summary>
public sealed record GetMaintenanceSummaryRequest;

public sealed record GetMaintenanceSummaryResponse(
    long                   TempReclaimableBytes,
    int                    TempFileCount,
    IReadOnlyList<string>  Notes);
