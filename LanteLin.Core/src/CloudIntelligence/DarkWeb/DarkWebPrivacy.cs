using System.Security.Cryptography;
using System.Text;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// Privacy helpers for breach lookups: a plausibility check so only an email-shaped identifier is
/// ever sent, and a local correlation handle that stands for the account without being the email.
/// </summary>
public static class DarkWebPrivacy
{
    /// <summary>One '@' with text on both sides, a dotted domain, no whitespace, at most 254 chars.</summary>
    public static bool IsPlausibleEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var email = value.Trim();
        if (email.Length > 254 || email.Any(char.IsWhiteSpace)) return false;
        var at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@')) return false;
        var domain = email[(at + 1)..];
        var dot = domain.LastIndexOf('.');
        return dot > 0 && dot < domain.Length - 1;
    }

    /// <summary>
    /// A stable handle for one account: the first 16 hex digits of the SHA-256 of the trimmed,
    /// lower-cased email, so the same account always maps to the same evidence key.
    /// </summary>
    public static string CorrelationHandleFor(string email)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()));
        return Convert.ToHexString(bytes, 0, 8).ToLowerInvariant();
    }
}
