using LanteLin.Contracts;

namespace LanteLin.Core.CloudIntelligence.DarkWeb;

/// <summary>
/// Infers the severity of a breach exposure from the data classes it exposed: financial data ranks
/// highest, then credentials, then personal identifiers; anything else is low.
/// </summary>
public static class BreachRiskAssessor
{
    public static DetectionSeverity Assess(IEnumerable<string> dataClasses)
    {
        // Classes are trimmed and lower-cased so matching is case-insensitive; a null sequence or
        // blank entries rate as Low.
        var classes = (dataClasses ?? Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim().ToLowerInvariant())
            .ToList();

        // Checks run from highest severity down and the first hit wins, so an exposure with both
        // card data and passwords is Critical, not High.
        if (classes.Any(c => c.Contains("financial") || c.Contains("bank") || c.Contains("credit") || c.Contains("card")
                             || c.Contains("ssn") || c.Contains("payment") || c.Contains("social security")))
        {
            return DetectionSeverity.Critical;
        }

        if (classes.Any(c => c.Contains("password") || c.Contains("credential")))
        {
            return DetectionSeverity.High;
        }

        // Substring matching is broad: any class containing "name", such as "usernames", lands
        // here unless a higher tier matched first.
        if (classes.Any(c => c.Contains("email") || c.Contains("username") || c.Contains("phone") || c.Contains("address")
                             || c.Contains("name") || c.Contains("dob") || c.Contains("birth")))
        {
            return DetectionSeverity.Medium;
        }

        return DetectionSeverity.Low;
    }
}
