using LanteLin.Contracts;
using LanteLin.Core.Realtime;

namespace LanteLin.Core.Settings;

/// <summary>
/// Single source of truth for every default value and bound the service uses when
/// applying user settings. The UI mirrors these for display only; the service revalidates
/// independently and never trusts a value from the model, the file, or the wire.
/// </summary>
public static class SettingsDefaults
{
    /// <summary>Schema version this build writes; older documents are migrated, newer ones refused.</summary>
    public const int SchemaVersion = 1;

    // --- Scan bounds: mirror the bounded defaults in Scanning.FileSystemScanOptions.Default.
    public const int ScanMaxDepth = 32;
    /// <summary>
    /// Depth is clamped to 1..64; the default of 32 sits inside that range.
    /// </summary>
    public const int ScanMaxDepthFloor = 1;
    public const int ScanMaxDepthCeiling = 64;
    /// <summary>
    /// File count is bounded to 1..10,000,000 with a default of one million.
    /// </summary>
    public const long ScanMaxFiles = 1_000_000L;
    public const long ScanMaxFilesFloor = 1L;
    public const long ScanMaxFilesCeiling = 10_000_000L;
    public const bool SkipLargeFiles = true;
    /// <summary>
    /// 64 MiB is 64 × 1024 × 1024 = 67,108,864 bytes; accepted range is 64 KiB to 2 GiB.
    /// </summary>
    public const long MaxFileSizeBytes = 67_108_864L; // 64 MiB
    public const long MaxFileSizeBytesFloor = 64L * 1024;      // 64 KiB
    /// <summary>
    /// 2 GiB is 2 × 1024³ = 2,147,483,648 bytes, one more than int.MaxValue, hence long.
    /// </summary>
    public const long MaxFileSizeBytesCeiling = 2_147_483_648L; // 2 GiB

    // --- Engine defaults: lightweight by default (NEW_UI_SPECIFICATION.md Section 9).
    // Environment variables may override per-launch (see ServiceSettingsBinder); these are
    // the stored defaults the Settings page shows.
    public const bool ClamAvEnabled = false;
    /// <summary>
    /// All engines default off; an environment override can still turn one on for a single launch
    /// without changing the stored value.
    /// </summary>
    public const bool YaraLiteEnabled = false;
    public const bool NativeYaraEnabled = false;
    public const bool HeuristicsEnabled = false;
    public const bool AmsiEnabled = false;

    // --- Quarantine.
    public const bool AutoQuarantine = true;

    // --- Realtime: matches RealtimeConfiguration.Default (enabled, no auto-quarantine).
    public const bool RealtimeEnabled = true;
    /// <summary>
    /// Realtime monitoring defaults on but only reports; quarantining from realtime needs an
    /// explicit opt-in, unlike on-demand scans.
    /// </summary>
    public const bool RealtimeAutoQuarantineEnabled = false;

    // --- UI.
    public const ThemeMode Theme = ThemeMode.System;

    // --- Scheduled scans: off by default. Validation, persistence, and service
    // bootstrap land in Loop-1094 (config only) and Loop-1095 (runtime).
    public const bool ScheduledScanEnabled = false;
    /// <summary>
    /// Frequency, day of week and day of month are stored together; which of them applies depends
    /// on the frequency.
    /// </summary>
    public const ScheduleFrequency ScheduledFrequency = ScheduleFrequency.Daily;
    public const int ScheduledHour = 2;
    /// <summary>
    /// Default run time is 02:00; hour and minute are validated to 0..23 and 0..59 below.
    /// </summary>
    public const int ScheduledMinute = 0;
    public const DayOfWeek ScheduledDayOfWeek = DayOfWeek.Sunday;
    /// <summary>
    /// Day of month is bounded 1..31; this range alone does not exclude days that a given month
    /// lacks.
    /// </summary>
    public const int ScheduledDayOfMonth = 1;
    public const ScanType ScheduledScanType = ScanType.Quick;
    public const bool ScheduledRunOnlyWhenIdle = false;
    public const int ScheduledHourFloor = 0;
    public const int ScheduledHourCeiling = 23;
    public const int ScheduledMinuteFloor = 0;
    public const int ScheduledMinuteCeiling = 59;
    public const int ScheduledDayOfMonthFloor = 1;
    public const int ScheduledDayOfMonthCeiling = 31;

    // --- Windows-startup persistence: persistence-only by default (hardening plan T10.15).
    // Area 5 "Startup Monitoring" — when off, the engine does not owe a background sweep;
    // user-requested sweeps still run. Loop-0953.
    public const bool StartupMonitoringEnabled = false;

    // --- Deep URL intake (domain intelligence): fully local by default. RDAP is a third-party
    // HTTP lookup that names *which* destination the user checked, so it stays off until the
    // user opts in. (NEW_UI_SPECIFICATION.md Section "Domain Intelligence".)
    public const bool RdapEnabled = false;

    // --- Wi-Fi monitor: persistence-only by default (hardening plan T10.26, native slice).
    // When off the engine owes no background sampling; user-initiated snapshots still run.
    public const bool WifiMonitoringEnabled = false;
    /// <summary>
    /// 300 seconds is five minutes; the accepted range is 30 seconds to 86,400 seconds, one day.
    /// </summary>
    public const int WifiMonitoringIntervalSeconds = 300; // 5 minutes (minimum 30 s)
    public const int WifiMonitoringIntervalFloor = 30;
    public const int WifiMonitoringIntervalCeiling = 86_400; // 24 h

    // --- Cloud file reputation (B2C, optional). Disabled by default: a file's SHA-256 is sent
    // to the cloud reputation service ONLY when the user enables this AND grants
    // explicit consent. Even with the toggle on, the appliance posture is unchanged — the
    // service defaults the injected resolver to none (Extension IA 3 / 2026-06-16 ADR);
    // real cloud queries enable it through queries.hash.v1 + an activated kernel driver.
    // Area 5 — "Cloud AI Lookup". Loop-0953.
    public const bool CloudProtectionEnabled = false;
    /// <summary>
    /// Cloud lookup needs both this consent and the enable flag; either one false keeps hashes
    /// local.
    /// </summary>
    public const bool CloudProtectionConsentGranted = false;

    // --- Defaults mirror the adapter constructor (ReferenceCloudReputationAdapter: 3 s / 6 h)
    // so an unset or missing key preserves prior behaviour exactly. Loop-0953.
    public const int CloudLookupTimeoutSeconds = 3;
    /// <summary>
    /// Timeout range is 1..30 seconds with a default of 3.
    /// </summary>
    public const int CloudLookupTimeoutFloor = 1;   // 1 s minimum — a sub-second window times
                                                    // out before any network reply lands.
    public const int CloudLookupTimeoutCeiling = 30; // 30 s maximum — cloud is online-only and
                                                     // gated on Unknown; a longer window starves
                                                     // scan throughput.
    public const int CloudCacheTtlHours = 6;
    /// <summary>
    /// Cache lifetime range is 1..168 hours, 168 being 7 × 24, with a default of 6.
    /// </summary>
    public const int CloudCacheTtlFloor = 1;        // 1 h minimum — below this the cache is
                                                    // effectively unused and the upstream query
                                                    // rate spikes.
    public const int CloudCacheTtlCeiling = 168;    // 7 days maximum — reputation evidence in a
                                                    // weaker verdict tier should not be held
                                                    // longer.

    // --- Network prevention (domain-reputation DNS sinkhole). OFF BY DEFAULT, forever for B2C:
    // installing the loopback resolver rewrites system DNS, which must be an explicit opt-in.
    // Kernel address-block (ALE) enforcement is a separate B3 concern, gated on driver
    // activation — never silently absent. The section's specific sub-toggles (domain-reputation
    // Listen-mode DNS sinkhole, the B3 ALE policy controls) live in the UI's own remembered
    // slots and are deliberately not part of this one global gate. Area 6. Loop-0953.
    public const bool NetworkPreventionEnabled = false;

    // --- Defence Tools. OFF BY DEFAULT, forever — the B2C posture even once a driver is activated:
    // the service defaults the injected collector to none (no SPC driver probing), the UI
    // Defence Tools panel defaults its own slot off, and real collection stays blocked behind
    // queries.process.v1 (Extension IA 3 / 2026-06-16 ADR). Nothing enables this on the
    // consumer product — Area 7. Loop-0953.
    public const bool BehaviorMonitorEnabled = false;

    // --- Kernel (WFP) driver: consent posture (Area 8). The enforcement ceiling is decided
    // server-side at a negotiated handshake hello using these, per the driver boundary
    // contract (docs/KERNEL_DRIVER_INTERFACE.md). Consent means activation is not refused —
    // it does NOT spawn or activate a driver.
    public const bool KernelDriverActivationRequested = false;

    // --- Updates: see the dedicated UpdateChannel/UpdateAutoCheck constants below. Loop-0953.

    /// <summary>Built-in safe-folder roots used by realtime monitoring (shared default).</summary>
    public static IReadOnlyList<string> DefaultWatchedFolders() => RealtimeConfiguration.Default.WatchedFolders;

    /// <summary>Produces a fresh, fully-populated default <see cref="AppSettings"/>.</summary>
    public static AppSettings Create() => new();

    /// <summary>Update channel default. Loop-0953.</summary>
    public const string UpdateChannel = "stable";

    /// <summary>Whether the engine polls the update feed on startup. Loop-0953.</summary>
    public const bool UpdateAutoCheck = true;
}
