/*
 * Builds the kernel evidence DTO from a capability snapshot and one batch of drained events. It
 * counts events per kind and records which callbacks are registered. It groups unsigned-image and
 * registry signals by PID, and flags a PID when at least two signal families coincide.
 * KernelRegistryEvidence supplies the operation phrase used both in those signals and in the
 * adapter's attributes.
 */
using LanteLin.Contracts;
using LanteLin.Kernel.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Registry write-op names from the kernel driver's <c>RegNotifyClass</c> mapping.
/// Shared by the display evidence item and the correlation so the phrasing stays
/// consistent across the DTO and the detection stream.
/// </summary>
public static class KernelRegistryEvidence
{
    /// <summary>
    /// Values 1 through 5 are named; any other value, such as 9, yields "RegOp(9)".
    /// </summary>
    public static string OperationName(uint flags) => flags switch
    {
        1u => "SetValue",
        2u => "DeleteKey",
        3u => "DeleteValue",
        4u => "RenameKey",
        5u => "CreateKey",
        var other => $"RegOp({other})",
    };
}

/// <summary>
/// Builds the redacted kernel evidence projection: per-kind counts, callback
/// coverage and per-PID correlations of independent signals. Evidence only —
/// no verdicts.
/// </summary>
public static class KernelEvidenceCorrelator
{
    public const string Disclaimer = "Evidence only — this is not rootkit detection and asserts no verdict or hidden object. Cross-view rootkit detection (hidden processes/drivers, DKOM, object validation) is a future capability (TCP-3C).";

    public static KernelEvidenceDto Build(KernelEventCapability capability, IReadOnlyList<KernelSecurityEvent> events)
    {
        var coverage = new KernelCallbackCoverageDto(
            capability.ProcessCallback,
            capability.ImageCallback,
            capability.RegistryCallback);
        // A reachable driver with no callback registered still counts as inactive and gets the
        // not-active summary.
        bool active = capability.Available && (coverage.Process || coverage.Image || coverage.Registry);

        int processEvents = 0;
        int imageEvents = 0;
        int unsignedImages = 0;
        int kernelModeImages = 0;
        int registryWrites = 0;
        var perPid = new Dictionary<uint, SortedSet<string>>();

        // PID 0 is ignored. The ordinal SortedSet drops repeats, so the same operation from one
        // PID counts once, and it keeps signals ordered for stable rationale text.
        void Signal(uint pid, string signal)
        {
            if (pid == 0)
            {
                return;
            }

            if (!perPid.TryGetValue(pid, out SortedSet<string>? signals))
            {
                signals = new SortedSet<string>(StringComparer.Ordinal);
                perPid[pid] = signals;
            }

            signals.Add(signal);
        }

        foreach (KernelSecurityEvent e in events)
        {
            switch (e.Kind)
            {
                case KernelEventKind.ProcessCreate:
                // Exits are counted together with creates, and neither adds a per-PID signal.
                case KernelEventKind.ProcessExit:
                    processEvents++;
                    break;
                case KernelEventKind.ImageLoad:
                {
                    imageEvents++;
                    KernelImageEvidence img = KernelImageEvidence.Decode(e.Flags);
                    // Kernel-mode images are counted whether or not they are signed.
                    if (img.SystemModeImage)
                    {
                        kernelModeImages++;
                    }

                    if (img.SignatureInfoAvailable && !img.Signed)
                    {
                        unsignedImages++;
                        Signal(e.ProcessId, "unsigned image load");
                        if (img.SystemModeImage)
                        {
                            // An unsigned kernel-mode load adds two signals that hit both the
                            // unsigned and kernel-mode families, so it alone reaches strength 2.
                            Signal(e.ProcessId, "unsigned kernel-mode image load");
                        }
                    }
                    break;
                }
                case KernelEventKind.RegistryOp:
                    registryWrites++;
                    Signal(e.ProcessId, "registry " + KernelRegistryEvidence.OperationName(e.Flags));
                    break;
            }
        }

        var correlations = new List<KernelCorrelationDto>();
        // Correlations follow dictionary enumeration order, not PID order.
        foreach (KeyValuePair<uint, SortedSet<string>> entry in perPid)
        {
            // Families are matched by prefix or substring. For example, PID 42 with "registry
            // SetValue" and "unsigned image load" scores 2, giving Medium. Adding "unsigned
            // kernel-mode image load" scores 3, giving High.
            bool hasUnsigned = entry.Value.Any(s => s.StartsWith("unsigned", StringComparison.Ordinal));
            bool hasRegistry = entry.Value.Any(s => s.StartsWith("registry", StringComparison.Ordinal));
            bool hasKernelMode = entry.Value.Any(s => s.Contains("kernel-mode", StringComparison.Ordinal));
            int strength = (hasUnsigned ? 1 : 0) + (hasRegistry ? 1 : 0) + (hasKernelMode ? 1 : 0);
            if (strength >= 2)
            {
                KernelEvidenceConfidence confidence = strength >= 3
                    ? KernelEvidenceConfidence.High
                    : KernelEvidenceConfidence.Medium;
                string rationale = $"PID {entry.Key} showed correlated kernel evidence: {string.Join("; ", entry.Value)}.";
                correlations.Add(new KernelCorrelationDto(entry.Key, entry.Value.ToList(), confidence, rationale, "Investigate"));
            }
        }

        // Overall is None when nothing correlated; otherwise it is the greatest confidence by the
        // enum's order.
        KernelEvidenceConfidence overall = correlations.Count == 0
            ? KernelEvidenceConfidence.None
            : correlations.Max(c => c.Confidence);

        // Coverage letters show a dash for each missing callback, for example "P-R" when only the
        // image callback is absent.
        string summary = active
            ? $"Callbacks {(coverage.Process ? "P" : "-")}{(coverage.Image ? "I" : "-")}{(coverage.Registry ? "R" : "-")}; {events.Count} events ({unsignedImages} unsigned image load(s), {kernelModeImages} kernel-mode, {registryWrites} registry write(s)); {correlations.Count} correlation(s) flagged for investigation."
            : "Kernel evidence pipeline is not active (driver unavailable) — no kernel evidence collected; user-mode protection continues.";

        return new KernelEvidenceDto(
            active,
            coverage,
            events.Count,
            processEvents,
            imageEvents,
            unsignedImages,
            kernelModeImages,
            registryWrites,
            (long)capability.Dropped,
            correlations,
            overall,
            summary,
            Disclaimer);
    }
}
