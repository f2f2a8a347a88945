namespace LanteLin.Licensing.Contracts;

/// <summary>
/// None is the zero default and has no text form, so it can never be formatted into a certificate.
/// </summary>
public enum ProductFamily
{
    None = 0,
    LanteLinEndpoint = 1,
    LanteLinServer = 2,
    LanteLinTensor = 3,
    UnifiedGuardia = 4,
    Quintessential = 5,

    /// <summary>The verifier's name for None (no family determined).</summary>
    NotSpecified = None,
}

/// <summary>
/// None is the zero default and is rejected by the formatter.
/// </summary>
public enum CertificateEdition
{
    None = 0,
    HomeOffice = 1,
    Business = 2,
    Corporate = 3,

    // The names the licence provider and the verifier use for the same tiers.
    NotSpecified = None,
    Standard = HomeOffice,
    Advanced = Business,
    Enterprise = Corporate,
}
