/*
 * Builds the baseline check list with no I/O. When system facts are given, four fixed checks come
 * first, then the supplied checks are appended, skipping any whose Id (case-insensitive) is
 * already present. Each fixed check turns a raw state string into Pass, Fail, Warning or Unknown,
 * with evidence text and a recommendation that is empty only on Pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanteLin.Contracts;

namespace LanteLin.Core.Baseline;

/// <summary>
/// Assembles the §7.2 baseline from existing <see cref="SystemInfoDto"/> facts and the
/// agent-managed <see cref="BaselineCheckDto"/> checks. Pure mapping — no I/O.
/// </summary>
public static class SecurityBaselineAssembler
{
    /// <summary>The v1 baseline: Secure Boot, BitLocker, TPM, Active antivirus, plus the agent-managed checks.</summary>
    public static IReadOnlyList<BaselineCheckDto> Assemble(
        SystemInfoDto? info,
        IReadOnlyList<BaselineCheckDto> netNew)
    {
        var checks = new List<BaselineCheckDto>();

        // With no system facts, the four fixed checks are left out entirely rather than reported
        // as Unknown, so only the supplied checks remain.
        if (info is not null)
        {
            checks.Add(FromOnOff(
                "secure-boot", "Boot", "Secure Boot enabled",
                info.SecureBoot, "Enable Secure Boot in firmware to prevent boot-level tampering."));

            checks.Add(FromOnOff(
                "bitlocker", "Encryption", "BitLocker drive encryption",
                info.BitLocker, "Enable BitLocker to protect data at rest."));

            checks.Add(Tpm(info.Tpm));

            checks.Add(Antivirus(info.InstalledAntivirus));
        }

        // Seeded with the fixed ids so a supplied check cannot duplicate one of them; among
        // supplied checks sharing an id, the first one wins.
        var seen = new HashSet<string>(checks.Select(c => c.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var c in netNew)
        {
            if (seen.Add(c.Id))
            {
                checks.Add(c);
            }
        }

        return checks;
    }

    private static BaselineCheckDto FromOnOff(
        string id, string category, string title, string state, string rec)
    {
        // Only "On" or "Off", in any case, gives a definitive result; any other state string maps
        // to Unknown.
        var result = string.Equals(state, "On", StringComparison.OrdinalIgnoreCase)
            ? "Pass"
            : string.Equals(state, "Off", StringComparison.OrdinalIgnoreCase)
                ? "Fail"
                : "Unknown";

        var evidence = result == "Pass" ? $"{title}: On."
                     : result == "Fail" ? $"{title}: Off."
                     : $"{title}: unknown.";

        return new BaselineCheckDto(id, category, title, result, evidence, result == "Pass" ? "" : rec);
    }

    private static BaselineCheckDto Tpm(string tpm)
    {
        var present = tpm.StartsWith("Present", StringComparison.OrdinalIgnoreCase);
        var unknown = tpm.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(tpm);
        // Present is tested first; a blank value or one starting with "Unknown" gives Unknown, and
        // anything else, such as "Absent", gives Fail.
        var result = present ? "Pass" : unknown ? "Unknown" : "Fail";

        return new BaselineCheckDto(
            "tpm", "Hardware", "TPM present", result, $"TPM: {tpm}",
            result == "Pass" ? "" : "A TPM 2.0 is recommended for BitLocker and platform integrity.");
    }

    private static BaselineCheckDto Antivirus(IReadOnlyList<string> av)
    {
        // Pass needs at least one entry that is neither blank nor "Unknown". An empty list gives
        // Warning, never Fail, and the Pass evidence still joins every entry.
        var active = av.Any(a => !string.IsNullOrWhiteSpace(a)
                                 && !string.Equals(a, "Unknown", StringComparison.OrdinalIgnoreCase));

        return new BaselineCheckDto(
            "antivirus", "Malware", "Active antivirus present", active ? "Pass" : "Warning",
            active ? $"Antivirus: {string.Join(", ", av)}" : "No registered antivirus detected.",
            active ? "" : "Ensure a real-time antivirus (e.g. Microsoft Defender) is enabled.");
    }
}
