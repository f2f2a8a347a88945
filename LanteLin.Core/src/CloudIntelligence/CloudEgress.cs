/*
 * Checks that values bound for a cloud reputation lookup have the expected shape: a SHA-256 must
 * be exactly 64 hex characters, and a CVE id must have a strict three-part form. A free-form id is
 * reduced to a bounded printable string.
 */
using System.Linq;
namespace LanteLin.Core.CloudIntelligence;
public static class CloudEgress
{
    public static bool IsValidSha256(string? value) =>
        value is not null && value.Length == 64 && value.All(static c => Uri.IsHexDigit(c));
    public static bool IsValidCveId(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 20 || value.Length < 8) return false;
        // For example "cve-2021-44228" is upper-cased and split into CVE, 2021 and 44228, which
        // passes. Any extra hyphen makes more than three parts and fails.
        var parts = value.ToUpperInvariant().Split('-');
        return parts.Length == 3 && parts[0] == "CVE" && parts[1].Length == 4
               && parts[1].All(char.IsDigit) && parts[2].Length >= 4 && parts[2].All(char.IsDigit);
    }
    public static string? NormalizeOpaqueId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // Truncation happens before control characters are removed, so the result can end up
        // shorter than 64.
        if (trimmed.Length > 64) trimmed = trimmed[..64];
        return new string(trimmed.Where(static c => !char.IsControl(c)).ToArray());
    }
}
