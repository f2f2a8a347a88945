using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanteLin.Contracts;

namespace LanteLin.Core.Backup;

/// <summary>
/// Service 15 — Secure Backup.
/// Creates backups via ZipArchive + streaming CreateEntryFromFile.
/// No in-memory File.ReadAllBytes loops. No per-item temp copies.
/// Restore via ZipFile.ExtractToDirectory.
/// </summary>
public sealed class BackupService : IBackupCommandHandler
{
    private readonly Func<DateTimeOffset> _nowUtc;

    public BackupService(Func<DateTimeOffset>? nowUtc = null)
    {
        // The clock is injectable so that stamps and freshness can be tested deterministically.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<CreateBackupResponse> CreateBackupAsync(
        CreateBackupRequest request, CancellationToken cancellationToken)
        => Task.FromResult(CreateBackup(request));

    public CreateBackupResponse CreateBackup(CreateBackupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            // These validation failures are returned as responses; only a null request throws.
            if (request.Folders is null || request.Folders.Count == 0)
            {
                return new CreateBackupResponse(false, string.Empty, 0, 0, Error: "No folders selected.");
            }

            if (string.IsNullOrWhiteSpace(request.DestinationDir))
            {
                return new CreateBackupResponse(false, string.Empty, 0, 0, Error: "No destination selected.");
            }

            Directory.CreateDirectory(request.DestinationDir);

            // The file name uses local time to the second, so two backups in the same second to
            // the same folder map to one name, and ZipFile.Open in Create mode then fails on the
            // existing file. The manifest keeps UTC separately.
            string stamp = _nowUtc().LocalDateTime.ToString("yyyyMMdd-HHmmss");
            string zipPath = Path.Combine(request.DestinationDir, $"backup-{stamp}.zip");

            int filesAdded = 0;
            int filesSkipped = 0;
            // The full path is kept so the archive can skip itself when the destination lies
            // inside a folder being backed up.
            string zipFullPath = Path.GetFullPath(zipPath);

            // One stamp captured for the whole archive, recorded in the manifest so
            // BackupHealth never has to trust the file system clock.
            DateTimeOffset createdUtc = _nowUtc().ToUniversalTime();

            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // The manifest is written first, before any user file, so that it is present even
                // when every file is later skipped.
                WriteManifest(zip, createdUtc);

                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string folder in request.Folders)
                {
                    // Missing or blank folders are skipped silently and are not counted as skipped
                    // files.
                    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    {
                        continue;
                    }

                    string folderFull = Path.GetFullPath(folder);
                    // Entries are rooted at the folder's own name; a repeated name gets a numbered
                    // suffix so each selected folder keeps its own prefix inside the archive.
                    string folderName = new DirectoryInfo(folderFull).Name;
                    string baseName = folderName;
                    for (int n = 2; !usedNames.Add(folderName); n++)
                    {
                        folderName = $"{baseName} ({n})";
                    }

                    IEnumerable<string> files;
                    try
                    {
                        files = Directory.EnumerateFiles(folderFull, "*", new EnumerationOptions
                        {
                            RecurseSubdirectories = true,
                            IgnoreInaccessible = true,
                            AttributesToSkip = 0,
                        });
                    }
                    catch
                    {
                        // Enumeration is lazy; subfolders that cannot be read are skipped by the
                        // enumeration options rather than failing the whole backup.
                        continue;
                    }

                    foreach (string file in files)
                    {
                        // Without this check the archive would try to add itself while it is being
                        // written.
                        if (string.Equals(Path.GetFullPath(file), zipFullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        try
                        {
                            // Zip entry names use forward slashes no matter which separator the
                            // platform uses.
                            string rel = Path.GetRelativePath(folderFull, file).Replace('\\', '/');
                            string entryName = $"{folderName}/{rel}";
                            zip.CreateEntryFromFile(file, entryName, CompressionLevel.Fastest);
                            filesAdded++;
                        }
                        catch
                        {
                            // A file that cannot be read, for example because it is locked or
                            // access is denied, is counted as skipped and does not abort the
                            // backup.
                            filesSkipped++;
                        }
                    }
                }
            }

            // A backup that cannot record its own creation time is never reported as a
            // success. A manifest that is missing or unreadable after a successful build is a
            // writer fault.
            if (ReadManifestCreatedUtc(zipPath) is null)
            {
                try
                {
                    File.Delete(zipPath);
                }
                catch
                {
                    // cleanup is best-effort
                }

                return new CreateBackupResponse(
                    false,
                    string.Empty,
                    0,
                    0,
                    Error: "The backup could not record its creation time, so it was not kept.");
            }

            // The size is read after the archive is closed, so it is the final on-disk length.
            long size = new FileInfo(zipPath).Length;
            return new CreateBackupResponse(true, zipPath, size, filesAdded, Error: null, SkippedCount: filesSkipped);
        }
        catch (Exception ex)
        {
            // The archive is not deleted on this path, so an exception thrown after the zip was
            // created can leave a partial file behind.
            return new CreateBackupResponse(false, string.Empty, 0, 0, Error: ex.Message);
        }
    }

    public Task<RestoreBackupResponse> RestoreBackupAsync(
        RestoreBackupRequest request, CancellationToken cancellationToken)
        => Task.FromResult(Restore(request));

    /// <summary>Entry name of the LanteLin backup manifest.</summary>
    internal const string ManifestEntryName = ".vgbackup/manifest.json";

    /// <summary>Folder name of the LanteLin backup manifest.</summary>
    internal const string ManifestFolderName = ".vgbackup";

    /// <summary>Manifest schema version written by <see cref="BackupService"/>.</summary>
    internal const string ManifestSchemaVersion = "vg-backup-1";

    /// <summary>UTC ISO-8601 instant format.</summary>
    internal const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>How long after its creation a backup still counts as recent protection.</summary>
    public static readonly TimeSpan FreshWindow = TimeSpan.FromDays(7);

    /// <summary>Tolerated clock skew before a creation time in the future is declared bogus.</summary>
    internal static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(5);

    public RestoreBackupResponse Restore(RestoreBackupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            if (!File.Exists(request.BackupPath))
            {
                return new RestoreBackupResponse(false, 0, Error: "Backup file not found.");
            }

            if (string.IsNullOrWhiteSpace(request.DestinationDir))
            {
                return new RestoreBackupResponse(false, 0, Error: "No destination selected.");
            }

            Directory.CreateDirectory(request.DestinationDir);

            int fileCount;
            using (var zip = ZipFile.OpenRead(request.BackupPath))
            {
                // Directory entries have an empty Name and are excluded, as is the manifest, so
                // the count covers restored user files only.
                fileCount = zip.Entries.Count(e => !string.IsNullOrEmpty(e.Name) && e.FullName != ManifestEntryName);
            }

            // Existing files at the destination are overwritten without warning.
            ZipFile.ExtractToDirectory(request.BackupPath, request.DestinationDir, overwriteFiles: true);

            // The manifest is backup metadata, not restored user data, so its
            // extracted folder is removed.
            try
            {
                // The manifest folder is deleted after extraction, so a user folder named
                // ".vgbackup" at the destination root would be deleted as well.
                string manifestDir = Path.Combine(request.DestinationDir, ManifestFolderName);
                if (Directory.Exists(manifestDir))
                {
                    Directory.Delete(manifestDir, recursive: true);
                }
            }
            catch
            {
                // Best-effort tidy of backup metadata; never fatal to a completed restore.
            }

            return new RestoreBackupResponse(true, fileCount, Error: null);
        }
        catch (Exception ex)
        {
            return new RestoreBackupResponse(false, 0, Error: ex.Message);
        }
    }

    public Task<ListBackupsResponse> ListBackupsAsync(
        ListBackupsRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new ListBackupsResponse(List(request.Dir)));

    public IReadOnlyList<BackupInfoDto> List(string? dir)
    {
        var backups = new List<BackupInfoDto>();

        try
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                return backups;
            }

            // Only files matching the name pattern are listed; each one's time comes from its
            // manifest and is null when the manifest is unreadable.
            foreach (string zipPath in Directory.EnumerateFiles(dir, "backup-*.zip"))
            {
                try
                {
                    var fi = new FileInfo(zipPath);
                    backups.Add(new BackupInfoDto(zipPath, ReadManifestCreatedUtc(zipPath), fi.Length));
                }
                catch
                {
                    // skip unreadable archives
                }
            }
        }
        catch
        {
            // backup cards are best-effort
        }

        // Archives without a recorded time sort last, because they map to MinValue.
        return backups
            .OrderByDescending(b => b.CreatedUtc ?? DateTimeOffset.MinValue)
            .ToArray();
    }

    /// <summary>
    /// Writes the backup manifest — the only trustworthy record of when the archive was
    /// actually made. It travels inside the archive.
    /// </summary>
    private static void WriteManifest(ZipArchive zip, DateTimeOffset createdUtc)
    {
        // Fastest compression is used here to match the file entries; the manifest is tiny either
        // way.
        ZipArchiveEntry entry = zip.CreateEntry(ManifestEntryName, CompressionLevel.Fastest);
        using Stream stream = entry.Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // Canonical, locale-independent, fraction-free UTC instant so it round-trips
        // exactly (HH for a 24-hour clock).
        string instant = createdUtc.ToUniversalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture);
        // The JSON is built by hand; both values are fixed-format text with no characters that
        // need escaping, and ReadManifestCreatedUtc parses it back.
        writer.Write($"{{\"schemaVersion\":\"{ManifestSchemaVersion}\",\"createdUtc\":\"{instant}\"}}");
    }

    /// <summary>
    /// Reads the backup manifest's creation instant, or <c>null</c> when the archive has no
    /// readable LanteLin manifest (callers treat it as not recorded —
    /// never fall back to file times).
    /// </summary>
    internal static DateTimeOffset? ReadManifestCreatedUtc(string backupPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(backupPath);
            ZipArchiveEntry? entry = zip.GetEntry(ManifestEntryName);
            if (entry is null)
            {
                return null;
            }

            using Stream stream = entry.Open();
            using var reader = new StreamReader(stream);
            // An archive whose manifest is not valid JSON throws in Parse, and the catch below
            // turns that into null.
            string json = reader.ReadToEnd();

            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("schemaVersion", out JsonElement schema) ||
                schema.GetString() != ManifestSchemaVersion)
            {
                return null;
            }

            if (!doc.RootElement.TryGetProperty("createdUtc", out JsonElement instant))
            {
                return null;
            }

            // The exact format rejects fractional seconds and offsets. A value written at
            // 2024-05-01T10:00:00Z parses to that UTC instant, and anything else gives null.
            return DateTimeOffset.TryParseExact(
                    instant.GetString(),
                    TimestampFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out DateTimeOffset created)
                ? created
                : null;
        }
        catch
        {
            return null;
        }
    }

    public Task<GetBackupHealthResponse> GetBackupHealthAsync(
        GetBackupHealthRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new GetBackupHealthResponse(Health(request.Dir)));

    public BackupHealthDto Health(string? dir)
    {
        // Health reuses List, so archives that cannot be read at all do not count toward the
        // totals.
        IReadOnlyList<BackupInfoDto> backups = List(dir);

        if (backups.Count == 0)
        {
            return new BackupHealthDto(0, null, 0, "None", "No backups found — recovery is not prepared.");
        }

        long totalBytes = backups.Sum(b => b.SizeBytes);
        DateTimeOffset[] recorded = backups.Where(b => b.CreatedUtc is not null)
                                           .Select(b => b.CreatedUtc!.Value)
                                           .ToArray();

        if (recorded.Length == 0)
        {
            // Every archive lacks a readable manifest — freshness cannot be determined.
            return new BackupHealthDto(
                backups.Count,
                null,
                totalBytes,
                "Unknown",
                $"{backups.Count} backup(s), but none records a creation time — freshness cannot be determined.");
        }

        // Freshness depends only on the newest recorded backup; older ones and unrecorded ones do
        // not affect it.
        DateTimeOffset latest = recorded.Max();
        TimeSpan age = _nowUtc() - latest;

        // A latest backup up to 5 minutes in the future is tolerated as clock skew and counts as
        // fresh; anything further ahead is reported as Future.
        if (age < -FutureTolerance)
        {
            return new BackupHealthDto(
                backups.Count,
                latest,
                totalBytes,
                "Future",
                $"{backups.Count} backup(s); the latest records a creation time in the future — the clock or the backup source is wrong.");
        }

        int notRecorded = backups.Count - recorded.Length;
        string caveat = notRecorded > 0 ? $" ({notRecorded} with no recorded time)" : string.Empty;

        // The window is inclusive, so a backup exactly 7 days old is still Ready.
        if (age <= FreshWindow)
        {
            return new BackupHealthDto(
                backups.Count, latest, totalBytes, "Ready", $"{backups.Count} backup(s); latest is recent.{caveat}");
        }

        return new BackupHealthDto(
            backups.Count,
            latest,
            totalBytes,
            "Stale",
            $"{backups.Count} backup(s); latest is older than {FreshWindow.TotalDays:0} days.{caveat}");
    }
}
