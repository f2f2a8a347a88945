using LanteLin.Contracts;

namespace LanteLin.Core.SystemSecurity;

/// <summary>The product's own protection facts that feed the posture; null means not known.</summary>
public sealed record SecurityPostureInputs(bool? RealtimeProtection, bool? FirewallHealthy);

/// <summary>
/// Resolves system facts and protection inputs into good/bad posture items and a 0–100 score:
/// the share of known items that are OK. Unknown items are listed but left out of the score.
/// Pure and deterministic.
/// </summary>
public static class SecurityPostureCalculator
{
    public static SecurityPostureDto Compute(SystemInfoDto? info, SecurityPostureInputs? inputs)
    {
        var items = new List<PostureItemDto>
        {
            FromFlag("Real-time protection", inputs?.RealtimeProtection, "Real-time protection is off; files are only checked on demand."),
            FromFlag("Firewall", inputs?.FirewallHealthy, "The Windows Firewall reports concerns."),
        };

        if (info is not null)
        {
            items.Add(FromOnOff("Secure Boot", info.SecureBoot, "Secure Boot is off."));
            items.Add(FromOnOff("BitLocker", info.BitLocker, "The system drive is not encrypted."));
            var tpmKnown = !string.IsNullOrWhiteSpace(info.Tpm) && !info.Tpm.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase);
            items.Add(!tpmKnown
                ? new PostureItemDto("TPM", "Unknown", true, null)
                : info.Tpm.StartsWith("Present", StringComparison.OrdinalIgnoreCase)
                    ? new PostureItemDto("TPM", info.Tpm, true, null)
                    : new PostureItemDto("TPM", info.Tpm, false, "No TPM was found."));
            var av = info.InstalledAntivirus
                .Where(a => !string.IsNullOrWhiteSpace(a) && !string.Equals(a, "Unknown", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            items.Add(av.Length > 0
                ? new PostureItemDto("Antivirus", string.Join(", ", av), true, null)
                : new PostureItemDto("Antivirus", "None", false, "No registered antivirus was found."));
        }

        var known = items.Where(i => i.State != "Unknown").ToArray();
        var score = known.Length == 0 ? 0 : (int)Math.Round(100.0 * known.Count(i => i.Ok) / known.Length);
        return new SecurityPostureDto(score, Baseline.BaselineScore.Rate(score, known.Length), items);
    }

    // Unknown items are Ok so they never become actions; they are left out of the score.
    private static PostureItemDto FromFlag(string area, bool? value, string concern) => value switch
    {
        true => new PostureItemDto(area, "On", true, null),
        false => new PostureItemDto(area, "Off", false, concern),
        null => new PostureItemDto(area, "Unknown", true, null),
    };

    private static PostureItemDto FromOnOff(string area, string? state, string concern) =>
        string.Equals(state, "On", StringComparison.OrdinalIgnoreCase) ? FromFlag(area, true, concern)
        : string.Equals(state, "Off", StringComparison.OrdinalIgnoreCase) ? FromFlag(area, false, concern)
        : FromFlag(area, null, concern);
}
