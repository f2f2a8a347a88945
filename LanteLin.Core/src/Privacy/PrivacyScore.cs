/*
 * Turns browser privacy audits into a 0 to 100 score, a grade and a list of concern messages. Only
 * browsers whose profile was found count, and each finding subtracts a fixed penalty from 100.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Privacy;

public static class PrivacyScore
{
    public static PrivacyScoreDto Compute(IReadOnlyList<BrowserPrivacyDto> browsers)
    {
        var concerns = new List<string>();
        var audited = browsers.Where(b => b.ProfileFound).ToList();
        if (audited.Count == 0)
            return new PrivacyScoreDto(0, "Unknown", new[] { "No browser profile found to assess." });

        // Penalties add up across browsers. One browser with Safe Browsing disabled and
        // third-party cookies allowed scores 100 - 15 - 15 = 70, graded Good. Three browsers with
        // all five findings reach 100 - 135, which the clamp below raises to 0.
        var score = 100;
        foreach (var b in audited)
        {
            if (string.Equals(b.SafeBrowsing, "Disabled", StringComparison.OrdinalIgnoreCase))
            {
                score -= 15;
                concerns.Add($"{b.Browser}: Safe Browsing is disabled.");
            }
            if (string.Equals(b.ThirdPartyCookies, "Allowed", StringComparison.OrdinalIgnoreCase))
            {
                score -= 15;
                concerns.Add($"{b.Browser}: third-party cookies are allowed.");
            }
            if (b.AutofillEnabled)
            {
                score -= 5;
                concerns.Add($"{b.Browser}: autofill is enabled.");
            }
            if (b.SavedPasswordsPresent)
            {
                score -= 5;
                concerns.Add($"{b.Browser}: saved passwords present (consider a dedicated password manager).");
            }
            if (b.ExtensionCount >= 10)
            {
                score -= 5;
                concerns.Add($"{b.Browser}: {b.ExtensionCount} extensions installed (larger attack surface).");
            }
        }

        score = Math.Clamp(score, 0, 100);
        // A placeholder keeps the concern list non-empty when nothing was deducted.
        if (concerns.Count == 0) concerns.Add("No notable browser privacy concerns found.");

        var grade = score >= 85 ? "Strong" : score >= 70 ? "Good" : score >= 50 ? "Fair" : "Weak";
        return new PrivacyScoreDto(score, grade, concerns);
    }
}
