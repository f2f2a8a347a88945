using System.Globalization;
using System.Text.RegularExpressions;

namespace LanteLin.Core.Update;

/// <summary>
/// The closed <c>vg-upd-1</c> signed-update schema keys and every payload grammar,
/// testable as pure functions. The wire codec (canonical bytes, envelope read/write)
/// lives in <see cref="UpdateManifestCodecV1"/>.
/// </summary>
public static class UpdateManifestFieldsV1
{
    public const string KeySchemaVersion = "schemaVersion";
    public const string KeyAlgorithm = "algorithm";
    public const string KeyKeyId = "keyId";
    public const string KeyProduct = "product";
    public const string KeyChannel = "channel";
    public const string KeyVersion = "version";
    public const string KeyMinUpgradableFrom = "minUpgradableFrom";
    public const string KeyUpgradeCode = "upgradeCode";
    public const string KeyReleaseId = "releaseId";
    public const string KeyMsiSha256 = "msiSha256";
    public const string KeyMsiSize = "msiSize";
    public const string KeyMsiUrl = "msiUrl";
    public const string KeyReleasedAt = "releasedAt";
    public const string KeyManifest = "manifest";
    public const string KeySignature = "signature";

    /// <summary>The exact 13 canonical manifest members, nothing more and nothing less.</summary>
    public static readonly IReadOnlySet<string> RequiredManifestKeys =
        new HashSet<string>(StringComparer.Ordinal)
        {
            KeySchemaVersion,
            KeyAlgorithm,
            KeyKeyId,
            KeyProduct,
            KeyChannel,
            KeyVersion,
            KeyMinUpgradableFrom,
            KeyUpgradeCode,
            KeyReleaseId,
            KeyMsiSha256,
            KeyMsiSize,
            KeyMsiUrl,
            KeyReleasedAt,
        };

    /// <summary>
    /// These are the Ed25519 sizes: a 64-byte signature and a 32-byte public key.
    /// </summary>
    public const int SignatureByteLength = 64;
    public const int PublicKeyByteLength = 32;

    /// <summary>
    /// Admitted MSI artifact ceiling: sizes from 1 up to and including <c>2147483648</c>
    /// are accepted; larger declared sizes are admission failures.
    /// </summary>
    public const long MaxMsiSize = 2147483648;

    // Grammar: ^[a-z0-9-]{1,64}$, byte-exact.
    private static readonly Regex ProductPattern =
        new("^[a-z0-9-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Grammar: ^[a-z0-9-]{1,32}$, byte-exact.
    private static readonly Regex ChannelPattern =
        new("^[a-z0-9-]{1,32}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Grammar: ^[A-Za-z0-9._-]{1,64}$, byte-exact (shape only).
    private static readonly Regex ReleaseIdPattern =
        new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Canonical WiX UpgradeCode form: {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX} in brace
    // form, uppercase hex.
    private static readonly Regex UpgradeCodePattern =
        new(
            "^\\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\\}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Grammar of the signing key id: ^[A-Za-z0-9._-]{1,64}$, byte-exact.
    private static readonly Regex KeyIdPattern =
        new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Grammar: ^[0-9a-f]{64}$, byte-exact.
    private static readonly Regex Sha256Pattern =
        new("^[0-9a-f]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // version and minUpgradableFrom use one grammar (one shared helper, compiled once),
    // with full-string anchors so a trailing LF cannot pass a grep-style partial match;
    // components are non-negative with no leading zero unless the component is 0, and
    // bounded to 0..65535.
    private static readonly Regex VersionPattern =
        new(
            "^(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Decimal with no leading zeros and at most 19 digits: only the signed 64-bit
    // decoder distinguishes an overflow from a grammar violation.
    private static readonly Regex SizePattern =
        new("^(0|[1-9][0-9]{0,18})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // RFC 3339 UTC at second precision with a literal Z; the lenient DateTimeOffset
    // grammar is never used.
    private static readonly Regex TimestampPattern =
        new(
            "^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}Z$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The signed manifest grammar's lexical classes: product <c>[a-z0-9-]{1..64}</c>,
    /// channel <c>[a-z0-9-]{1..32}</c>, and <c>releaseId</c> <c>[A-Za-z0-9._-]{1..64}</c>.
    /// </summary>
    public static bool IsValidProduct(string? v) => v is not null && ProductPattern.IsMatch(v);

    /// <summary>
    /// Null is rejected before matching, so these checks never throw.
    /// </summary>
    public static bool IsValidChannel(string? v) => v is not null && ChannelPattern.IsMatch(v);

    public static bool IsValidReleaseId(string? v) => v is not null && ReleaseIdPattern.IsMatch(v);

    /// <summary>
    /// Key id grammar <c>[A-Za-z0-9._-]{1..64}</c>. The UpgradeCode check below accepts
    /// only the form <c>{8-4-4-4-12 uppercase hexadecimal in braces}</c>.
    /// </summary>
    public static bool IsValidKeyId(string? v) => v is not null && KeyIdPattern.IsMatch(v);

    public static bool IsValidSha256(string? v) => v is not null && Sha256Pattern.IsMatch(v);

    public static bool IsValidUpgradeCode(string? v) => v is not null && UpgradeCodePattern.IsMatch(v);

    /// <summary>
    /// Normalizes any GUID spelling to the uppercase brace form, so UpgradeCode values are
    /// compared in one spelling only; returns <c>null</c> when the value is not a GUID.
    /// </summary>
    public static string? NormalizeUpgradeCode(string v)
    {
        if (!Guid.TryParse(v, out var guid))
        {
            return null;
        }

        // Format "B" is braced and lowercase. Uppercasing yields the only form IsValidUpgradeCode
        // accepts, so differently spelled GUIDs compare equal after normalization.
        return guid.ToString("B").ToUpperInvariant();
    }

    /// <summary>
    /// The pattern admits components up to 99999; TryParseVersion narrows that to 65535, so
    /// "70000.0.0" fails.
    /// </summary>
    public static bool IsValidVersion(string? v) => v is not null && VersionPattern.IsMatch(v) && TryParseVersion(v, out _);

    /// <summary>
    /// A size grammar decode: null, a non-grammar spelling, overflow, or a value outside
    /// <c>[1 .. 2147483648]</c> all decode to <c>false</c>.
    /// </summary>
    public static bool TryParseSize(string? v, out long size)
    {
        // size is 0 on every false return.
        size = 0;
        if (v is null || !SizePattern.IsMatch(v))
        {
            return false;
        }

        // With NumberStyles.None there is no sign, whitespace or separator. A 19-digit value such
        // as 9999999999999999999 matches the pattern but overflows long and fails here.
        if (!long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out size))
        {
            return false;
        }

        // "0" passes the grammar but is rejected here. The ceiling 2147483648 is int.MaxValue + 1,
        // and it is itself accepted.
        return size is > 0 and <= MaxMsiSize;
    }

    /// <summary>The one canonical spelling a size takes in a signed manifest.</summary>
    public static string FormatSize(long size) => size.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The value is converted to UTC and sub-second parts are dropped, so
    /// 2026-01-01T01:00:00.7+01:00 becomes 2026-01-01T00:00:00Z. The signed bytes therefore carry
    /// less precision than the record.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset v) =>
        v.ToUniversalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// The RFC 3339 UTC grammar of the <c>releasedAt</c> value: <c>yyyy-MM-ddTHH:mm:ssZ</c>,
    /// exactly twenty characters, second precision, literal Z. Timestamps with offsets
    /// other than Z, fractional components, lowercase letters, or omitted fields are
    /// rejected.
    /// </summary>
    public static bool TryParseTimestamp(string? text, out DateTimeOffset value)
    {
        value = default;
        if (text is null || !TimestampPattern.IsMatch(text))
        {
            return false;
        }

        // AssumeUniversal together with AdjustToUniversal yields a zero offset, so the round trip
        // below compares UTC against UTC.
        if (!DateTimeOffset.TryParseExact(
                text,
                TimestampFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return false;
        }

        // Round-trip guard: calendar-impossible but grammar-shaped values (2026-02-31...)
        // are rejected by the strict parse; the round trip makes the acceptance set exact
        // — exactly the strings FormatTimestamp can have produced.
        if (!string.Equals(FormatTimestamp(parsed), text, StringComparison.Ordinal))
        {
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// Admission of the declared <c>msiUrl</c>: an absolute HTTPS URI with a host.
    /// Relative URLs, non-HTTPS schemes, or malformed URIs are rejected.
    /// </summary>
    public static bool IsValidHttpsUrl(string? v)
    {
        if (string.IsNullOrEmpty(v))
        {
            return false;
        }

        // Relative inputs fail here rather than being resolved against any base.
        if (!Uri.TryCreate(v, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        return parsed.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(parsed.Host);
    }

    /// <summary>
    /// Parses <c>major.minor.patch</c> with the closed grammar (<c>0|[1-9][0-9]{0,4}</c>),
    /// so <c>1.2</c>, <c>01.2.3</c>, <c>1.2.3-beta</c> and components &gt; 65535 all fail.
    /// </summary>
    public static bool TryParseVersion(string? v, out (int Major, int Minor, int Patch) parsed)
    {
        parsed = default;
        if (v is null || !VersionPattern.IsMatch(v))
        {
            return false;
        }

        // The anchored pattern guarantees exactly three parts, so the indexes below are always
        // present.
        var parts = v.Split('.');
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
        {
            return false;
        }

        // The regex caps each component at 5 digits (99999); this narrows the range to 0..65535.
        if (major > 65535 || minor > 65535 || patch > 65535)
        {
            return false;
        }

        parsed = (major, minor, patch);
        return true;
    }

    /// <summary>
    /// Components are compared numerically, not as text, so 1.10.0 ranks above 1.9.9. Equal triples
    /// compare as 0.
    /// </summary>
    public static int Compare((int Major, int Minor, int Patch) a, (int Major, int Minor, int Patch) b)
    {
        if (a.Major != b.Major)
        {
            return a.Major.CompareTo(b.Major);
        }

        if (a.Minor != b.Minor)
        {
            return a.Minor.CompareTo(b.Minor);
        }

        return a.Patch.CompareTo(b.Patch);
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is a strict upgrade of <paramref name="installed"/>
    /// by numeric component ordering.
    /// </summary>
    public static bool IsStrictUpgrade(string candidate, string installed)
    {
        // If either side does not parse, the result is false, which means no upgrade. An equal
        // version is not an upgrade.
        return TryParseVersion(candidate, out var candidateParsed)
            && TryParseVersion(installed, out var installedParsed)
            && Compare(candidateParsed, installedParsed) > 0;
    }

    /// <summary>Whether <paramref name="installed"/> meets the minimum-upgradable floor (inclusive).</summary>
    public static bool MeetsFloor(string installed, string floor)
    {
        // The floor is inclusive, so installed 2.0.0 against floor 2.0.0 passes. An unparseable
        // value on either side fails.
        return TryParseVersion(installed, out var installedParsed)
            && TryParseVersion(floor, out var floorParsed)
            && Compare(installedParsed, floorParsed) >= 0;
    }

    /// <summary>
    /// RFC 3339 UTC at second precision with a literal <c>Z</c>: canonical manifest
    /// <c>releasedAt</c> (20 characters, seconds always present, no offset).
    /// </summary>
    public const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";

}

/// <summary>The client's anchored context for one consumption.</summary>
public sealed record UpdateClientContext(
    string Product,
    string Channel,
    string InstalledVersion,
    string InstalledUpgradeCode);
