namespace LanteLin.Core.PatchMonitoring;

/// <summary>Runs <c>winget list</c> and returns its output, or null when winget is not available.</summary>
public interface IWingetRunner
{
    Task<string?> ListAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Vendor versions from winget: the "Available" column when an upgrade exists, otherwise the
/// installed version (already current). Reports Unavailable when winget is absent or its output
/// cannot be read, so the curated baseline takes over.
/// </summary>
public sealed class WingetVersionProvider : IRecommendedVersionProvider
{
    private readonly IWingetRunner _runner;
    private readonly Func<DateTimeOffset> _nowUtc;

    public WingetVersionProvider(IWingetRunner runner, Func<DateTimeOffset>? nowUtc = null)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public string Name => "winget";

    public async Task<RecommendedVersionResult> GetRecommendedAsync(IReadOnlyList<InstalledApp> apps, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(apps);
        var empty = new Dictionary<string, RecommendedVersion>(StringComparer.OrdinalIgnoreCase);
        string? output;
        try
        {
            output = await _runner.ListAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            output = null;
        }

        var rows = output is null ? null : ParseList(output);
        if (rows is null) return new RecommendedVersionResult(PatchProviderStatus.Unavailable, empty);

        var now = _nowUtc();
        foreach (var app in apps)
        {
            var row = rows.FirstOrDefault(r => NameMatches(r.Name, app.Name));
            if (row.Name is null) continue;
            var version = string.IsNullOrWhiteSpace(row.Available) ? row.Version : row.Available;
            if (!string.IsNullOrWhiteSpace(version))
                empty[app.Name] = new RecommendedVersion(version, now, Name);
        }

        return new RecommendedVersionResult(PatchProviderStatus.Available, empty);
    }

    /// <summary>
    /// Parses winget's fixed-width table: the header names the Name, Version and Available columns
    /// and a dashed line follows it. Null when no header is found.
    /// </summary>
    public static IReadOnlyList<(string Name, string Version, string Available)>? ParseList(string output)
    {
        var lines = output.Replace("\r", string.Empty).Split('\n');
        var header = Array.FindIndex(lines, l => l.Contains("Name") && l.Contains("Version") && l.Contains("Id"));
        if (header < 0) return null;
        var head = lines[header];
        // Progress spinners can precede the header on the same line.
        var nameAt = head.IndexOf("Name", StringComparison.Ordinal);
        var idAt = head.IndexOf("Id", nameAt, StringComparison.Ordinal);
        var versionAt = head.IndexOf("Version", StringComparison.Ordinal);
        var availableAt = head.IndexOf("Available", StringComparison.Ordinal);
        var sourceAt = head.IndexOf("Source", StringComparison.Ordinal);

        var rows = new List<(string, string, string)>();
        foreach (var line in lines.Skip(header + 1))
        {
            if (line.Length <= versionAt || line.TrimStart().StartsWith('-')) continue;
            var name = Cut(line, nameAt, idAt);
            var version = Cut(line, versionAt, availableAt >= 0 ? availableAt : sourceAt);
            var available = availableAt >= 0 ? Cut(line, availableAt, sourceAt) : string.Empty;
            if (name.Length > 0) rows.Add((name, version, available));
        }

        return rows;
    }

    private static string Cut(string line, int start, int end)
    {
        if (start < 0 || start >= line.Length) return string.Empty;
        var stop = end > start && end <= line.Length ? end : line.Length;
        return line[start..stop].Trim();
    }

    // winget shortens long names with a trailing ellipsis.
    private static bool NameMatches(string wingetName, string appName) =>
        wingetName.EndsWith('…')
            ? appName.StartsWith(wingetName[..^1], StringComparison.OrdinalIgnoreCase)
            : string.Equals(wingetName, appName, StringComparison.OrdinalIgnoreCase);
}
