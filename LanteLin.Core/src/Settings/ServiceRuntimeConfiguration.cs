using LanteLin.Core.Realtime;
using LanteLin.Core.Scanning;

namespace LanteLin.Core.Settings;

/// <summary>
/// The effective runtime configuration after layering user settings with environment
/// overrides. Every component in the service consumes this single immutable shape, so
/// the live service, the diagnostics command, and the realtime loop agree by construction.
/// </summary>
/// <param name="ScanOptions">Bounded scan limits handed to every scan request.</param>
/// <param name="EngineSelection">The engine profile for manual scans (effective values).</param>
/// <param name="OnDemandAutoQuarantine">
/// Whether a manual scan quarantines files that resolve Unsafe/Malicious — safety-first,
/// on by default so a scan actually protects the system rather than only reporting.
/// </param>
/// <param name="Realtime">Folder-monitoring configuration.</param>
/// <param name="EngineOverrideNotes">Human-readable notes about environment overrides in effect.</param>
/// <param name="Scheduled">
/// Scheduled-scan configuration: enabled flag, cadence, time-of-day, and policy.
/// </param>
/// <param name="StartupMonitoringEnabled">
/// Whether the Windows-startup persistence monitor has an active background sweep.
/// Driven by <see cref="StartupSettings.MonitoringEnabled"/>. Informative only — the
/// user-requested (not operating) sweep always runs in both modes.
/// </param>
/// <param name="WifiMonitoringEnabled">
/// Whether the Wi-Fi link monitor has an active background sample loop. Driven by
/// <see cref="WifiSettings.MonitoringEnabled"/>. One-shot snapshot requests run in both
/// modes — the setting only governs whether the engine samples on its own cadence.
/// </param>
/// <param name="WifiMonitoringIntervalSeconds">
/// Background sample cadence, in seconds, for the Wi-Fi monitor.
/// </param>
/// <param name="RdapEnabled">
/// Whether domain-intelligence intake may perform RDAP lookups (opt-in, default false). Driven
/// by <see cref="WebProtectionSettings.RdapEnabled"/>.
/// </param>
public sealed record ServiceRuntimeConfiguration(
    FileSystemScanOptions ScanOptions,
    ScanEngineSelection EngineSelection,
    bool OnDemandAutoQuarantine,
    RealtimeConfiguration Realtime,
    IReadOnlyList<string> EngineOverrideNotes,
    ScheduledScanSettings Scheduled,
    bool StartupMonitoringEnabled,
    bool WifiMonitoringEnabled,
    int WifiMonitoringIntervalSeconds,
    bool RdapEnabled);
