/*
 * Compares current and requested antivirus settings and collects each change that lowers
 * protection, as a protected-operation id plus a canonical transition string. Turning a boolean
 * protection flag from on to off adds AvWeaken. Turning off any scan engine adds AvEngineWeaken,
 * or AvEnginesDisableAll when no engine stays on. Newly excluded folders add AvExclusionsWeaken,
 * and turning off scheduled scans adds ScheduledScanDisable. Operation ids are de-duplicated but
 * transition strings are not, so turning off several flags yields one AvWeaken and one string per
 * flag.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

public sealed record SettingsWeakening(
    IReadOnlyList<ProtectedOperationId> Operations,
    IReadOnlyList<string> DeltaTuples)
{
    public static readonly SettingsWeakening None = new(Array.Empty<ProtectedOperationId>(), Array.Empty<string>());
    /// <summary>
    /// A result counts as weakening as soon as any operation was found; None has empty lists.
    /// </summary>
    public bool IsWeakening => Operations.Count > 0;
}

public static class SettingsWeakeningComparator
{
    public static SettingsWeakening Compare(SettingsDto current, SettingsDto requested)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(requested);

        var ops = new List<ProtectedOperationId>();
        var tuples = new List<string>();

        // Only a change from true to false counts; enabling a flag or leaving it as it is adds
        // nothing.
        void If(string field, bool oldV, bool newV)
        { if (oldV && !newV) { ops.Add(ProtectedOperationId.AvWeaken); tuples.Add(ProtectedTargetCanonicalizer.Transition(field, true, false)); } }

        If("realtime", current.RealtimeEnabled, requested.RealtimeEnabled);
        If("realtimeAutoQuarantine", current.RealtimeAutoQuarantineEnabled, requested.RealtimeAutoQuarantineEnabled);
        If("autoQuarantine", current.AutoQuarantine, requested.AutoQuarantine);
        If("amsi", current.AmsiEnabled, requested.AmsiEnabled);
        If("kernelActivation", current.KernelActivationRequested, requested.KernelActivationRequested);

        static int Count(SettingsDto s) => (s.ClamAvEnabled ? 1 : 0) + (s.HeuristicsEnabled ? 1 : 0) + (s.YaraLiteEnabled ? 1 : 0) + (s.NativeYaraEnabled ? 1 : 0);
        int before = Count(current), after = Count(requested);
        // This branch runs when any single engine is turned off, even if another is turned on in
        // the same request; e.g. ClamAv off with YaraLite on keeps the count at 2 → 2 but still
        // records AvEngineWeaken.
        if ((current.ClamAvEnabled && !requested.ClamAvEnabled) || (current.HeuristicsEnabled && !requested.HeuristicsEnabled)
            || (current.YaraLiteEnabled && !requested.YaraLiteEnabled) || (current.NativeYaraEnabled && !requested.NativeYaraEnabled))
        {
            // before is at least 1 here because an engine was on before; the all-disabled case
            // needs every engine off afterwards, e.g. 3 → 0.
            if (before > 0 && after == 0)
            { ops.Add(ProtectedOperationId.AvEnginesDisableAll); tuples.Add(ProtectedTargetCanonicalizer.Transition("engines", before, 0)); }
            else
            { ops.Add(ProtectedOperationId.AvEngineWeaken); tuples.Add(ProtectedTargetCanonicalizer.Transition("engines", before, after)); }
        }

        // ExcludedFolders strict add-set (case-insensitive containment). "No delete/shrink rule."
        var oldEx = new HashSet<string>(current.ExcludedFolders ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Containment is checked on the raw value, while the output is trimmed, lowercased,
        // de-duplicated and sorted so the same additions always give the same string; e.g. old
        // {"C:\Temp"} and requested {"c:\temp", " D:\X "} give "excludedFolders+:d:\x".
        var added = (requested.ExcludedFolders ?? Array.Empty<string>())
            .Where(f => !string.IsNullOrWhiteSpace(f) && !oldEx.Contains(f))
            .Select(f => f.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
        if (added.Count > 0)
        { ops.Add(ProtectedOperationId.AvExclusionsWeaken); tuples.Add("excludedFolders+:" + string.Join(",", added)); }

        if (current.ScheduledScanEnabled && !requested.ScheduledScanEnabled)
        { ops.Add(ProtectedOperationId.ScheduledScanDisable); tuples.Add(ProtectedTargetCanonicalizer.Transition("scheduledScan", true, false)); }

        // Returns the shared None instance when nothing was weakened.
        return ops.Count == 0 ? SettingsWeakening.None : new SettingsWeakening(ops.Distinct().ToList(), tuples);
    }
}
