/*
 * Groups every settings section into one immutable record, with one init-only property per
 * section. Each section starts as a new instance holding its own defaults, so a
 * default-constructed AppSettings is fully populated. Changes are made by producing copies with a
 * with expression rather than by mutating.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Settings;

/// <summary>
/// Application settings (JSON-serializable).
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Layout version number, defaulting to 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public ScanSettings Scan { get; init; } = new();
    public EngineSettings Engines { get; init; } = new();
    public QuarantineSettings Quarantine { get; init; } = new();
    public RealtimeSettings Realtime { get; init; } = new();
    public UiSettings Ui { get; init; } = new();
    public ScheduledScanSettings Scheduled { get; init; } = new();
    public StartupSettings Startup { get; init; } = new();
    public WifiSettings Wifi { get; init; } = new();
    public WebProtectionSettings WebProtection { get; init; } = new();
    public CloudProtectionSettings CloudProtection { get; init; } = new();
    public DarkWebSettings DarkWeb { get; init; } = new();
    public NetworkPreventionSettings NetworkPrevention { get; init; } = new();
    public BehaviorMonitorSettings BehaviorMonitor { get; init; } = new();
    public KernelDriverSettings KernelDriver { get; init; } = new();
    public UpdateSettings Update { get; init; } = new();
}
