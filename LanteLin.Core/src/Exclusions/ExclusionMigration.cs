using LanteLin.Contracts;

namespace LanteLin.Core.Exclusions;

/// <summary>
/// One-time import of the legacy real-time excluded folders (settings <c>Realtime.ExcludedFolders</c>)
/// into the canonical exclusion store as path rules.
/// </summary>
public static class ExclusionMigration
{
    /// <returns>How many folders were added (folders already present are skipped).</returns>
    public static async Task<int> MigrateLegacyFoldersAsync(
        IExclusionRepository repository,
        IReadOnlyList<string> legacyFolders,
        IExclusionAudit audit,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(audit);
        var existing = (await repository.ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(r => r.Kind == ExclusionKind.Path)
            .Select(r => r.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var migrated = 0;
        foreach (var folder in legacyFolders ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(folder) || !existing.Add(folder))
                continue;
            var rule = new ExclusionRule(Guid.NewGuid().ToString("N"), ExclusionKind.Path, folder,
                ExclusionReason.UserAccepted, "migrated from the real-time excluded folders", DateTimeOffset.UtcNow);
            await repository.AddAsync(rule, cancellationToken).ConfigureAwait(false);
            await audit.AppendAsync("migrate", rule, cancellationToken).ConfigureAwait(false);
            migrated++;
        }

        return migrated;
    }
}
