namespace LanteLin.Licensing.Contracts;

/// <summary>The v2 anonymous activation request. Deliberately carries no edition.</summary>
public sealed record ActivationRequestV2(
    string LicenseKey,
    string InstallationId,
    string ProductVersion,
    string DeviceName)
{
    /// <summary>
    /// This string is separate from the certificate's schema version, so request and certificate
    /// formats can change independently.
    /// </summary>
    public const string SchemaVersion = "vg-req-2";
}

/// <summary>The v2 activation response.</summary>
public sealed record ActivationResponseV2(
    bool Issued,
    string? ErrorCode,
    int? SeatsRemaining,
    byte[]? CertificateDocument);
