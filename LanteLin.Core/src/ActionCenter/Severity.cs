/*
 * Names five severity labels and ranks them by number, so that one label can be checked against a
 * minimum.
 */
namespace LanteLin.Core.ActionCenter;

public static class Severity
{
    public const string Info = "Info";
    public const string Low = "Low";
    public const string Medium = "Medium";
    public const string High = "High";
    public const string Critical = "Critical";
    /// <summary>
    /// Unknown or null labels rank 0, the same as Info.
    /// </summary>
    public static int Rank(string s) => s switch { Critical => 4, High => 3, Medium => 2, Low => 1, _ => 0 };
    public static bool MeetsThreshold(string severity, string min) => Rank(severity) >= Rank(min);
}
