using System.Globalization;
using LanteLin.Contracts;
using LanteLin.Core.Scanning;
using LanteLin.Engines.ClamAv;

namespace LanteLin.Service.Scanning;

/// <summary>
/// The ClamAV status row: a live PING/VERSION of clamd, the supervisor's phase, and the definition
/// version and age taken from clamd's VERSION reply ("ClamAV 1.4.3/27500/Mon Jan  6 09:33:21 2025").
/// </summary>
public sealed class ClamAvStatusProvider : IClamAvStatusProvider
{
    /// <summary>Definitions older than this are reported outdated.</summary>
    private const double OutdatedAfterDays = 7.0;

    private readonly ClamAvScanEngine? _engine;
    private readonly bool _enabled;
    private readonly string _endpoint;
    private readonly Func<ClamdSupervisor?> _supervisor;

    public ClamAvStatusProvider(ClamAvScanEngine? engine, bool enabled, string endpoint, Func<ClamdSupervisor?> supervisor)
    {
        _engine = engine;
        _enabled = enabled;
        _endpoint = endpoint ?? string.Empty;
        _supervisor = supervisor ?? (() => null);
    }

    public async Task<ClamAvStatusDto> GetAsync(CancellationToken cancellationToken)
    {
        if (!_enabled || _engine is null)
            return new ClamAvStatusDto(false, false, "Disabled", string.Empty, _endpoint,
                "ClamAV is disabled in settings.", ClamAvEnginePhase.Disabled);

        var health = await _engine.CheckHealthAsync(cancellationToken).ConfigureAwait(false);
        var supervisor = _supervisor();
        var detail = supervisor?.StatusDetail ?? string.Empty;
        var (version, definition, updated) = ParseVersion(health.Version);
        double ageDays = updated is { } u ? Math.Max(0, (DateTimeOffset.UtcNow - u).TotalDays) : 0.0;
        bool outdated = updated is not null && ageDays > OutdatedAfterDays;
        bool initializing = !health.IsAvailable && detail.StartsWith("running", StringComparison.OrdinalIgnoreCase);
        var phase = ClamAvEnginePhase.Describe(true, health.IsAvailable, detail, outdated, initializing);
        var message = supervisor is null ? health.Message : $"{health.Message}; supervisor: {detail}";
        return new ClamAvStatusDto(
            true, health.IsAvailable, health.State.ToString(), version, _endpoint, message, phase,
            definition, updated, Math.Round(ageDays, 1),
            updated is null ? "Unknown" : outdated ? "Outdated" : "Current",
            supervisor?.IsUpdating ?? false, initializing);
    }

    private static (string Version, string? Definition, DateTimeOffset? Updated) ParseVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (string.Empty, null, null);
        var parts = raw.Split('/');
        if (parts.Length < 3) return (raw.Trim(), null, null);
        var date = string.Join(' ', parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries));
        DateTimeOffset? updated = DateTime.TryParseExact(date, "ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? new DateTimeOffset(d, TimeSpan.Zero) : null;
        return (parts[0].Trim(), parts[1].Trim(), updated);
    }
}
