using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Diagnostics;

/// <summary>
/// Product-level health rollup (Item 4). Each registered <see cref="IComponentHealthCheck"/> is run;
/// a check that throws is captured as an <c>Unknown</c>-state component rather than failing the whole
/// report — the health surface must not destabilize the product it monitors. Two read-only handlers:
/// <see cref="GetHealthAsync"/> (structured rollup) and <see cref="GetSupportBundleAsync"/> (a
/// redistributable JSON diagnostics artifact + metadata). Side-effect-free.
/// </summary>
public sealed class ProductHealthCommandHandler : IProductHealthCommandHandler
{
    /// <summary>
    /// Each check is a delegate rather than an interface call, so the list can mix checks of any
    /// shape; the order here is the order components appear in the report.
    /// </summary>
    private readonly IReadOnlyList<Func<CancellationToken, Task<ComponentHealthDto>>> _checks;
    private readonly Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>> _configSummary;
    private readonly string _version;
    private readonly string _serviceMode;
    private readonly Func<DateTimeOffset> _nowUtc;

    public ProductHealthCommandHandler(
        IReadOnlyList<Func<CancellationToken, Task<ComponentHealthDto>>> checks,
        Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>> configSummary,
        string version,
        string serviceMode,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _checks = checks ?? throw new ArgumentNullException(nameof(checks));
        _configSummary = configSummary ?? throw new ArgumentNullException(nameof(configSummary));
        // A null version or mode becomes "unknown" so the report and bundle never carry a null
        // field.
        _version = version ?? "unknown";
        _serviceMode = serviceMode ?? "unknown";
        // The clock is injectable so the bundle timestamp and file name can be fixed in tests.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    private async Task<IReadOnlyList<ComponentHealthDto>> RunChecksAsync(CancellationToken ct)
    {
        // Check results are awaited one at a time, so one slow check delays the rest and the total
        // time is the sum of all checks.
        var components = new List<ComponentHealthDto>();
        foreach (var check in _checks)
        {
            try
            {
                // A cancelled token surfaces as an exception here and is caught like any other
                // failure, so cancellation yields Unknown components rather than aborting.
                components.Add(await check(ct).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // A throwing check degrades to an Unknown-state component instead of failing the report.
                components.Add(new ComponentHealthDto("(unknown)", "Unknown", ex.Message));
            }
        }
        return components;
    }

    public async Task<GetProductHealthResponse> GetHealthAsync(GetProductHealthRequest request, CancellationToken cancellationToken)
    {
        var components = await RunChecksAsync(cancellationToken).ConfigureAwait(false);
        var rollup = Rollup(components);
        return new GetProductHealthResponse(new ProductHealthDto(rollup, components, _serviceMode, _version));
    }

    /// <summary>Attention dominates, then Degraded/Unknown, then Ok.</summary>
    private static string Rollup(IReadOnlyList<ComponentHealthDto> components)
    {
        // Order matters: any Unavailable component wins over Degraded or Unknown, so one
        // Unavailable plus ten Ok gives "Attention".
        if (components.Any(c => c.State == "Unavailable")) return "Attention";
        if (components.Any(c => c.State == "Degraded" || c.State == "Unknown")) return "Degraded";
        // With no checks registered there is nothing to vouch for, so the rollup is "Unknown"
        // rather than "Ok".
        return components.Count == 0 ? "Unknown" : "Ok";
    }

    public async Task<GetSupportBundleResponse> GetSupportBundleAsync(GetSupportBundleRequest request, CancellationToken cancellationToken)
    {
        var components = await RunChecksAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyDictionary<string, string> config;
        // A failing config summary leaves the configuration section empty but the bundle is still
        // produced.
        try { config = await _configSummary(cancellationToken).ConfigureAwait(false); }
        catch { config = new Dictionary<string, string>(); }

        // The clock is read once so generatedAt and the file name carry the same instant.
        var generated = _nowUtc();
        var bundle = new
        {
            product = "LanteLin 2.0",
            version = _version,
            serviceMode = _serviceMode,
            generatedAt = generated.ToString("u"),
            rollup = Rollup(components),
            environment = new
            {
                os = Environment.OSVersion.VersionString,
                runtime = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                processors = Environment.ProcessorCount,
            },
            components,
            configuration = config,
        };

        var json = JsonSerializer.Serialize(bundle, new JsonSerializerOptions { WriteIndented = true });
        // The file name uses the offset the clock returns, e.g. 2024-03-05 14:07:09 gives
        // "LanteLin-SupportBundle-20240305-140709.json".
        return new GetSupportBundleResponse(new SupportBundleDto($"LanteLin-SupportBundle-{generated:yyyyMMdd-HHmmss}.json", json));
    }
}
