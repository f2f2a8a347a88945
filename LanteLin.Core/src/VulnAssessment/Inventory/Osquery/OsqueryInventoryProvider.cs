using System.Text.Json;

namespace LanteLin.Core.VulnAssessment.Inventory.Osquery;

/// <summary>
/// Inventory from osquery: installed programs and the npm and Python packages. Without osquery the
/// result is empty and Degraded, so the native inventory carries the assessment alone.
/// </summary>
public sealed class OsqueryInventoryProvider : IInventoryProvider
{
    private const string ProgramsSql = "SELECT name, version, publisher FROM programs;";
    private const string NpmSql = "SELECT name, version FROM npm_packages;";
    private const string PythonSql = "SELECT name, version FROM python_packages;";

    private readonly IOsqueryRunner _runner;

    public OsqueryInventoryProvider(IOsqueryRunner runner)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    public string Id => "osquery";

    public async Task<InventoryResult> CollectAsync(CancellationToken cancellationToken)
    {
        var programs = await RowsAsync(ProgramsSql, cancellationToken).ConfigureAwait(false);
        if (programs is null)
        {
            return new InventoryResult(SystemInventory.Empty, VulnProviderState.Degraded, "osquery is not available.");
        }

        var npm = await RowsAsync(NpmSql, cancellationToken).ConfigureAwait(false);
        var python = await RowsAsync(PythonSql, cancellationToken).ConfigureAwait(false);

        var software = programs
            .Where(r => !string.IsNullOrWhiteSpace(r.GetValueOrDefault("name")))
            .Select(r => new InstalledSoftware(r["name"]!, Empty(r.GetValueOrDefault("version")), Empty(r.GetValueOrDefault("publisher"))))
            .ToArray();
        var packages = Packages(npm, "npm").Concat(Packages(python, "pypi")).ToArray();

        var inventory = SystemInventory.Empty with { Software = software, Packages = packages };
        var state = npm is null || python is null ? VulnProviderState.Degraded : VulnProviderState.Ok;
        return new InventoryResult(inventory, state, state == VulnProviderState.Degraded ? "Some osquery tables could not be read." : null);
    }

    private static IEnumerable<InstalledPackage> Packages(IReadOnlyList<Dictionary<string, string?>>? rows, string ecosystem) =>
        (rows ?? Array.Empty<Dictionary<string, string?>>())
            .Where(r => !string.IsNullOrWhiteSpace(r.GetValueOrDefault("name")))
            .Select(r => new InstalledPackage(r["name"]!, Empty(r.GetValueOrDefault("version")), ecosystem));

    private async Task<IReadOnlyList<Dictionary<string, string?>>?> RowsAsync(string sql, CancellationToken cancellationToken)
    {
        var json = await _runner.QueryAsync(sql, cancellationToken).ConfigureAwait(false);
        if (json is null) return null;
        try
        {
            return ParseRows(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>osquery's --json output: an array of objects whose values are strings.</summary>
    public static IReadOnlyList<Dictionary<string, string?>> ParseRows(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.EnumerateArray()
            .Select(row => row.EnumerateObject().ToDictionary(
                p => p.Name,
                p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString(),
                StringComparer.OrdinalIgnoreCase))
            .ToArray();
    }

    private static string? Empty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
