using System.Text.RegularExpressions;
using LanteLin.Contracts;
using LanteLin.Core.Maintenance;

namespace LanteLin.Core.DataProtection;

/// <summary>
/// Finds files that are sensitive by their kind: private keys and certificates, password
/// databases, wallets, credential files and financial or identity documents. Decides by file
/// name and extension only; no file is opened.
/// </summary>
public sealed class SensitiveFileScanner
{
    public const int MaxFilesScan = 100_000;
    public const int MaxListed = 1_000;

    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pem"] = "Private key / certificate", [".key"] = "Private key / certificate",
        [".pfx"] = "Private key / certificate", [".p12"] = "Private key / certificate",
        [".ppk"] = "Private key / certificate", [".jks"] = "Private key / certificate",
        [".kdbx"] = "Password database", [".kdb"] = "Password database",
        [".psafe3"] = "Password database", [".1pux"] = "Password database",
        [".ofx"] = "Financial", [".qfx"] = "Financial", [".qif"] = "Financial", [".qbw"] = "Financial",
    };

    private static readonly (string Fragment, string Category)[] ByName =
    {
        ("id rsa", "Private key / certificate"), ("id ecdsa", "Private key / certificate"),
        ("id ed25519", "Private key / certificate"), ("wallet.dat", "Crypto wallet"),
        ("credentials", "Credentials"), ("password", "Credentials"), (".env", "Credentials"),
        ("passport", "Identity document"), ("driver license", "Identity document"),
        ("driving licence", "Identity document"), ("ssn", "Identity document"),
        ("bank statement", "Financial"), ("tax return", "Financial"),
    };

    public ScanSensitiveFilesResponse Scan(string folder, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> files = MaintenanceWalker.Enumerate(folder, MaxFilesScan, out bool truncated);
        var found = new List<SensitiveFileDto>();
        int total = 0;
        foreach (string file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? category = Classify(file);
            if (category is null) continue;
            total++;
            if (found.Count < MaxListed) found.Add(new SensitiveFileDto(file, category));
        }
        return new ScanSensitiveFilesResponse(found, total, truncated || total > found.Count);
    }

    /// <summary>The category a file name falls in, or null when it looks ordinary.</summary>
    public static string? Classify(string path)
    {
        if (ByExtension.TryGetValue(Path.GetExtension(path), out string? category)) return category;
        // Separators count as spaces, and a fragment must stand as a whole word (an "s" plural
        // allowed), so "ssn_scan.pdf" matches but "ssnotes.txt" does not.
        string name = Path.GetFileName(path).Replace('_', ' ').Replace('-', ' ');
        foreach ((string fragment, string cat) in ByName)
        {
            if (Regex.IsMatch(name, "(?<![a-z0-9])" + Regex.Escape(fragment) + "s?(?![a-z0-9])", RegexOptions.IgnoreCase))
            {
                return cat;
            }
        }
        return null;
    }
}
