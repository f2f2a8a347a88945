namespace LanteLin.Contracts
{
    /// <summary>Aggregated PII match counts for one file (counts only, no personal data).</summary>
    public sealed record PiiFileDto(string Path, int Ssn, int CreditCard, int Email, int Phone);

    /// <summary>Scan a folder for personal data.</summary>
    public sealed record ScanPiiRequest(string Folder);
}
