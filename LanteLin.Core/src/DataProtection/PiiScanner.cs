/*
 * Walks a folder with the shared maintenance walker, reads each small text-like file whole and
 * runs four compiled regular expressions over it. Per-file counts feed running totals. Only files
 * with at least one match are listed, up to a cap. The truncated flag is raised when the walk hit
 * its file limit or when listed entries had to be dropped.
 */
using System.Text.RegularExpressions;
using LanteLin.Contracts;
using LanteLin.Core.Maintenance;

namespace LanteLin.Core.DataProtection;

/// <summary>
/// Counts personal data in text-like files: US social security numbers, card numbers (Luhn
/// checked), email addresses and phone numbers. Only counts leave this class, never the matched
/// text.
/// </summary>
public sealed class PiiScanner
{
    public const int MaxFilesScan = 20_000;
    /// <summary>
    /// 5 MiB; larger files are skipped without being counted as scanned.
    /// </summary>
    public const long MaxFileBytes = 5L * 1024 * 1024;
    public const int MaxListed = 1_000;

    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".tsv", ".log", ".json", ".xml", ".md", ".htm", ".html", ".eml", ".ini", ".cfg", ".yaml", ".yml", ".sql",
    };

    /// <summary>
    /// The lookaheads reject area 000, 666 and 900 to 999, group 00 and serial 0000, so 123-45-6789
    /// counts but 000-12-3456 does not.
    /// </summary>
    private static readonly Regex Ssn = new(@"\b(?!000|666|9\d\d)\d{3}-(?!00)\d{2}-(?!0000)\d{4}\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches 13 to 19 digits with an optional single space or dash between them, for example 4111
    /// 1111 1111 1111.
    /// </summary>
    private static readonly Regex Card = new(@"\b\d(?:[ -]?\d){12,18}\b", RegexOptions.Compiled);
    private static readonly Regex Email = new(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled);
    /// <summary>
    /// The guards reject a digit or dash on either side, so 555-123-4567 counts alone but not
    /// inside 99-555-123-4567.
    /// </summary>
    private static readonly Regex Phone = new(@"(?<![\d-])(?:\+?1[ .-]?)?(?:\(\d{3}\)|\d{3})[ .-]\d{3}[ .-]\d{4}(?![\d-])", RegexOptions.Compiled);

    public ScanPiiResponse Scan(string folder, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> files = MaintenanceWalker.Enumerate(folder, MaxFilesScan, out bool truncated);
        var listed = new List<PiiFileDto>();
        int scanned = 0, withPii = 0, ssn = 0, card = 0, email = 0, phone = 0;
        foreach (string file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The extension filter runs before any file access, so other files are neither opened
            // nor counted as scanned.
            if (!TextExtensions.Contains(Path.GetExtension(file))) continue;
            string text;
            // Unreadable files and files over the size cap are skipped silently and left out of
            // the scanned count.
            try
            {
                if (new FileInfo(file).Length > MaxFileBytes) continue;
                text = File.ReadAllText(file);
            }
            catch
            {
                continue;
            }
            scanned++;
            PiiFileDto counts = Count(file, text);
            if (counts.Ssn + counts.CreditCard + counts.Email + counts.Phone == 0) continue;
            withPii++;
            ssn += counts.Ssn;
            card += counts.CreditCard;
            email += counts.Email;
            phone += counts.Phone;
            if (listed.Count < MaxListed) listed.Add(counts);
        }
        // Truncated is also set when more files held PII than were listed: 1,200 such files give
        // 1,000 listed and truncated true.
        return new ScanPiiResponse(listed, scanned, withPii, ssn, card, email, phone, truncated || withPii > listed.Count);
    }

    /// <summary>The match counts of one text.</summary>
    public static PiiFileDto Count(string path, string text) => new(
        path,
        Ssn.Count(text),
        Card.Matches(text).Count(m => IsLuhnValid(m.Value)),
        Email.Count(text),
        Phone.Count(text));

    /// <summary>
    /// Works from the rightmost digit, skipping separators: every second digit is doubled, and 9 is
    /// subtracted when the double exceeds 9. For 4111 1111 1111 1111 the sum is 30, so it is valid.
    /// </summary>
    private static bool IsLuhnValid(string candidate)
    {
        int sum = 0, digits = 0;
        for (int i = candidate.Length - 1; i >= 0; i--)
        {
            if (!char.IsAsciiDigit(candidate[i])) continue;
            int d = candidate[i] - '0';
            if (digits++ % 2 == 1)
            {
                d *= 2;
                if (d > 9) d -= 9;
            }
            sum += d;
        }
        return digits is >= 13 and <= 19 && sum % 10 == 0;
    }
}
