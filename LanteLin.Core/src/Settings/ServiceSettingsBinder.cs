using LanteLin.Core.Realtime;
using LanteLin.Core.Scanning;

namespace LanteLin.Core.Settings;

/// <summary>
/// Resolves the effective <see cref="ServiceRuntimeConfiguration"/>: user settings with
/// environment overrides layered on top. Service owns config resolution — the UI never
/// rebuilds this from env vars. Env overrides win because they are the operator's
/// explicit intent for the appliance/VM deployment.
/// </summary>
public static class ServiceSettingsBinder
{
    /// <summary>
    /// These names are the only environment keys that override engine flags; renaming one silently
    /// drops the operator override it carried.
    /// </summary>
    public const string EnvClamAv = "LANTELIN_ENABLE_CLAMAV";
    public const string EnvYara = "LANTELIN_ENABLE_YARA";
    public const string EnvNativeYara = "LANTELIN_ENABLE_YARA_NATIVE";
    public const string EnvHeuristics = "LANTELIN_ENABLE_HEURISTICS";
    public const string EnvAmsi = "LANTELIN_ENABLE_AMSI";

    /// <param name="settings">Raw (will be validated) settings, typically from <see cref="SettingsStore"/>.</param>
    /// <param name="environment">Environment accessor; <c>null</c> uses the real environment.</param>
    public static ServiceRuntimeConfiguration Bind(AppSettings settings, Func<string, string?>? environment = null)
    {
        // Validation runs before any field is read, so a null or out-of-range document still
        // yields bounded values; null settings fall back to built-in defaults first.
        var validated = SettingsValidator.Validate(settings ?? SettingsDefaults.Create());
        // Tests can pass a lookup delegate here; a null delegate reads the process environment.
        var env = environment ?? Environment.GetEnvironmentVariable;
        var notes = new List<string>();

        // Effective engine profile: env override (explicit truthy/falsy token) else settings.
        var engines = new ScanEngineSelection(
            EnableClamAv: ResolveFlag(EnvClamAv, validated.Engines.ClamAvEnabled, env, notes),
            EnableYara: ResolveFlag(EnvYara, validated.Engines.YaraLiteEnabled, env, notes),
            EnableNativeYara: ResolveFlag(EnvNativeYara, validated.Engines.NativeYaraEnabled, env, notes),
            EnableHeuristics: ResolveFlag(EnvHeuristics, validated.Engines.HeuristicsEnabled, env, notes),
            EnableAmsi: ResolveFlag(EnvAmsi, validated.Engines.AmsiEnabled, env, notes));

        // Starting from the scan defaults keeps any option not mapped below at its built-in value
        // rather than a zero.
        var scanOptions = FileSystemScanOptions.Default with
        {
            MaxDepth = validated.Scan.ScanMaxDepth,
            MaxFiles = validated.Scan.ScanMaxFiles,
            SkipLargeFiles = validated.Scan.SkipLargeFiles,
            MaxFileSizeBytes = validated.Scan.MaxFileSizeBytes,
        };

        // Only the four mapped fields come from settings; every other realtime option keeps its
        // default.
        var realtime = RealtimeConfiguration.Default with
        {
            RealtimeEnabled = validated.Realtime.RealtimeEnabled,
            RealtimeAutoQuarantineEnabled = validated.Realtime.RealtimeAutoQuarantineEnabled,
            WatchedFolders = validated.Realtime.WatchedFolders,
            ExcludedFolders = validated.Realtime.ExcludedFolders,
        };

        // The notes list is the same one filled by ResolveFlag, so it holds one entry per engine
        // flag that an environment token actually overrode, and is empty when none did.
        return new ServiceRuntimeConfiguration(
            scanOptions,
            engines,
            OnDemandAutoQuarantine: validated.Quarantine.AutoQuarantine,
            realtime,
            notes,
            validated.Scheduled,
            StartupMonitoringEnabled: validated.Startup.MonitoringEnabled,
            WifiMonitoringEnabled: validated.Wifi.MonitoringEnabled,
            WifiMonitoringIntervalSeconds: validated.Wifi.MonitoringIntervalSeconds,
            RdapEnabled: validated.WebProtection.RdapEnabled);
    }

    /// <summary>
    /// Interprets a truthy/falsy token. <c>null</c> means "not set" — caller falls back
    /// to the settings value. Unknown tokens also fall back (fail closed, never throw).
    /// </summary>
    public static bool? ParseFlag(string? raw)
        => raw?.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "enabled" or "1" => true,
            "false" or "no" or "off" or "disabled" or "0" => false,
            _ => null,
        };

    /// <summary>
    /// An unset variable or an unrecognised token such as "maybe" returns the settings value
    /// unchanged and adds no note.
    /// </summary>
    private static bool ResolveFlag(string envName, bool settingsValue, Func<string, string?> env, List<string> notes)
    {
        // ParseFlag trims and lowercases, so " ON " counts as true.
        var overrideValue = ParseFlag(env(envName));
        if (overrideValue is { } value)
        {
            // For example, LANTELIN_ENABLE_YARA=1 over a stored false gives
            // "LANTELIN_ENABLE_YARA=true (env override; settings said false)."
            notes.Add($"{envName}={value.ToString().ToLowerInvariant()} (env override; settings said {settingsValue.ToString().ToLowerInvariant()}).");
            return value;
        }

        return settingsValue;
    }
}
