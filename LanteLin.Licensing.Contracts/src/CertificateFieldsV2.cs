/*
 * Defines the wire names of the V2 certificate fields, along with the checks and canonical text
 * forms for their values. Each validator returns false for null instead of throwing. Each TryParse
 * method sets its out value to None or default when it fails. The format and parse helpers come in
 * matching pairs, so any text produced by FormatTimestamp or a TryFormat method is accepted by the
 * matching TryParse method and reproduces the same value.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LanteLin.Licensing.Contracts;

/// <summary>
/// V2 certificate field contract constants and helpers. Byte/length limits are applied
/// to UTF-8 encodings.
/// </summary>
public static class CertificateFieldsV2
{
    /// <summary>
    /// These are the member names of the certificate document; KeyCertificate and KeySignature are
    /// not part of RequiredCertificateKeys below.
    /// </summary>
    public const string KeySchemaVersion = "schemaVersion";
    public const string KeyAlgorithm = "algorithm";
    public const string KeyKeyId = "keyId";
    public const string KeyLicenseId = "licenseId";
    public const string KeyInstallationId = "installationId";
    public const string KeyEdition = "edition";
    public const string KeyProductFamily = "productFamily";
    public const string KeyIssuedAt = "issuedAt";
    public const string KeyNotBefore = "notBefore";
    public const string KeyExpiresAt = "expiresAt";
    public const string KeyCertificate = "certificate";
    public const string KeySignature = "signature";

    /// <summary>Every key that must appear exactly once in a valid V2 certificate document.</summary>
    public static readonly IReadOnlySet<string> RequiredCertificateKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        KeySchemaVersion, KeyAlgorithm, KeyKeyId, KeyLicenseId, KeyInstallationId, KeyProductFamily,
        KeyEdition, KeyIssuedAt, KeyNotBefore, KeyExpiresAt,
    };

    public const int SignatureByteLength = 64;
    public const int PublicKeyByteLength = 32;

    /// <summary>
    /// The pattern accepts lower-case hex digits only, so an upper-case rendering of the same id
    /// fails to match.
    /// </summary>
    private static readonly Regex InstallationIdPattern =
        new("^[0-9a-f]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsValidInstallationId(string? value) => value is not null
        && InstallationIdPattern.IsMatch(value);

    /// <summary>
    /// The pattern accepts letters, digits, '.', '_' and '-', from 1 to 64 characters, so an empty
    /// id fails.
    /// </summary>
    private static readonly Regex KeyIdPattern =
        new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsValidKeyId(string? value) => value is not null && KeyIdPattern.IsMatch(value);

    /// <summary>Maximum UTF-8 encoded <c>licenseId</c> length, byte-exact and culture-independent.</summary>
    public const int MaxLicenseIdUtf8Bytes = 256;

    public static bool IsValidLicenseId(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // The loop walks the UTF-16 units to reject lone surrogates, because
        // Encoding.UTF8.GetByteCount replaces them with U+FFFD instead of failing and would
        // otherwise count them as three bytes.
        for (var i = 0; i < value.Length; i++)
        {
            if (char.IsHighSurrogate(value[i]))
            {
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                {
                    return false;
                }

                // Skips the low half, which has already been checked, so each pair is examined
                // once.
                i++;
            }
            else if (char.IsLowSurrogate(value[i]))
            {
                return false;
            }
        }

        // The limit is in bytes, not characters: 128 'é' characters at two bytes each give 256 and
        // pass, while 65 surrogate-pair characters at four bytes each give 260 and fail.
        return Encoding.UTF8.GetByteCount(value) <= MaxLicenseIdUtf8Bytes;
    }

    /// <summary>Fixed canonical timestamp form: <c>yyyy-MM-ddTHH:mm:ssZ</c> (UTC, second precision).</summary>
    public const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>
    /// Converts to UTC first and then drops sub-second digits, so 10:00:00.9 at +02:00 produces the
    /// time part 08:00:00Z.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture);

    private static readonly Regex TimestampPattern =
        new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Parses only the fixed canonical UTC form and round-trips it before acceptance, so culture,
    /// offsets, fractional seconds and calendar-rollover inputs are all rejected.
    /// </summary>
    public static bool TryParseTimestamp(string? text, out DateTimeOffset value)
    {
        // Cleared first so that every false return leaves value at default.
        value = default;
        // Three gates run in order: the regex fixes the shape and rejects offsets or fractions
        // before any parsing; TryParseExact rejects impossible fields such as hour 25; and the
        // ordinal round-trip comparison rejects any text that parses but is not exactly what
        // FormatTimestamp would emit.
        if (text is null || !TimestampPattern.IsMatch(text)
            || !DateTimeOffset.TryParseExact(text, TimestampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            || !string.Equals(FormatTimestamp(parsed), text, StringComparison.Ordinal))
        {
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// Returns null for None (and its alias NotSpecified) and for any undefined numeric value;
    /// Standard, Advanced and Enterprise share values with the tiers and so format as HomeOffice,
    /// Business and Corporate.
    /// </summary>
    public static string? TryFormatEdition(CertificateEdition edition) => edition switch
    {
        CertificateEdition.HomeOffice => "HomeOffice",
        CertificateEdition.Business => "Business",
        CertificateEdition.Corporate => "Corporate",
        _ => null,
    };

    /// <summary>
    /// This is an exact, case-sensitive match on the three names that TryFormatEdition emits; alias
    /// names such as "Standard", other casings and null fall to the default case and yield None.
    /// </summary>
    public static bool TryParseEdition(string? text, out CertificateEdition edition)
    {
        switch (text)
        {
            case "HomeOffice": edition = CertificateEdition.HomeOffice; return true;
            case "Business": edition = CertificateEdition.Business; return true;
            case "Corporate": edition = CertificateEdition.Corporate; return true;
            default: edition = CertificateEdition.None; return false;
        }
    }

    /// <summary>
    /// As with editions, None/NotSpecified and undefined values give null.
    /// </summary>
    public static string? TryFormatProductFamily(ProductFamily family) => family switch
    {
        ProductFamily.LanteLinEndpoint => "LanteLinEndpoint",
        ProductFamily.LanteLinServer => "LanteLinServer",
        ProductFamily.LanteLinTensor => "LanteLinTensor",
        ProductFamily.UnifiedGuardia => "UnifiedGuardia",
        ProductFamily.Quintessential => "Quintessential",
        _ => null,
    };

    /// <summary>
    /// Reverses TryFormatProductFamily; null or any unlisted text returns false with family set to
    /// None.
    /// </summary>
    public static bool TryParseProductFamily(string? text, out ProductFamily family)
    {
        switch (text)
        {
            case "LanteLinEndpoint": family = ProductFamily.LanteLinEndpoint; return true;
            case "LanteLinServer": family = ProductFamily.LanteLinServer; return true;
            case "LanteLinTensor": family = ProductFamily.LanteLinTensor; return true;
            case "UnifiedGuardia": family = ProductFamily.UnifiedGuardia; return true;
            case "Quintessential": family = ProductFamily.Quintessential; return true;
            default: family = ProductFamily.None; return false;
        }
    }
}
