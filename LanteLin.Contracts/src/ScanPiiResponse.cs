namespace LanteLin.Contracts;

/// <summary>
/// Result of a scan for personal data: the files reported, how many files
/// were scanned and how many contained matches, the match counts per kind,
/// and whether the result was truncated.
/// </summary>
public sealed record ScanPiiResponse(
    IReadOnlyList<PiiFileDto> Files,
    int FilesScanned,
    int FilesWithPii,
    int Ssn,
    int CreditCard,
    int Email,
    int Phone,
    bool Truncated);
