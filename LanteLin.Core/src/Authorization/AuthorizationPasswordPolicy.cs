/*
 * Accepts a password only when its string length, counted in UTF-16 code units, is between 8 and
 * 256 inclusive. Otherwise it returns false with a user-facing reason; null and empty input get
 * their own "required" reason.
 */
namespace LanteLin.Core.Authorization;

/// Length-only password policy: no composition, dictionary or rotation rules.
public static class AuthorizationPasswordPolicy
{
    public const int MinLength = 8;
    public const int MaxLength = 256;

    public static bool IsAcceptable(string password, out string reason)
    {
        if (string.IsNullOrEmpty(password))
        {
            reason = "A password is required.";
            return false;
        }
        if (password.Length < MinLength)
        {
            reason = $"Password must be at least {MinLength} characters.";
            return false;
        }
        if (password.Length > MaxLength)
        {
            reason = $"Password must be at most {MaxLength} characters.";
            return false;
        }
        reason = string.Empty;
        return true;
    }
}
