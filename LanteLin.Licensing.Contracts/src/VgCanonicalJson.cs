/*
 * Serialises string-only data into one deterministic byte form, so equal object members give equal
 * bytes however the input was ordered. Object and Array build their text in a StringBuilder
 * through the shared AppendString escaper, then encode it once at the end with StrictUtf8. Object
 * checks keys, null values and duplicates before it builds any text. Any failure, including a lone
 * surrogate found while escaping, throws and returns no bytes. No whitespace is emitted.
 */
using System.Globalization;
using System.Text;

namespace LanteLin.Licensing.Contracts;

/// <summary>
/// Deterministic canonical JSON profile (<c>VG-CJSON/1</c>). Every emitted member is a
/// string value; object keys are ASCII, 1-32 characters, lower camelCase and unique.
/// </summary>
public static class VgCanonicalJson
{
    /// <summary>Public domain-separation profile identifier.</summary>
    public const string ProfileId = "VG-CJSON/1";

    public const int MaxKeyLength = 32;

    /// <summary>
    /// No BOM is emitted, and encoding throws instead of substituting replacement characters, which
    /// gives a second guard behind AppendString's surrogate checks.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Canonical object encoding: members sorted by Ordinal key order. Rejects invalid keys,
    /// duplicate keys, null keys/values, and lone surrogates.
    /// </summary>
    public static byte[] Object(IEnumerable<KeyValuePair<string, string>> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        // The ordinal comparer sorts by UTF-16 code unit, so capitals sort before lower case:
        // "keyId" precedes "keya" because 'I' (0x49) is below 'a' (0x61).
        var sorted = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var member in members)
        {
            // Keys are validated before insertion, so a malformed or null key throws
            // ArgumentException even when it would also be a duplicate.
            ValidateKey(member.Key);
            // The null-value check runs before TryAdd, so a repeated key is reported only after
            // its value passes that check.
            if (!sorted.TryAdd(member.Key, member.Value ?? throw new ArgumentException($"Null value for key '{member.Key}'.", nameof(members))))
            {
                throw new ArgumentException($"Duplicate key '{member.Key}'.", nameof(members));
            }
        }

        var sb = new StringBuilder();
        sb.Append('{');
        // A comma goes before every member except the first, and with no members the result is {}.
        var first = true;
        foreach (var (key, value) in sorted)
        {
            if (!first)
            {
                sb.Append(',');
            }

            first = false;
            AppendString(sb, key);
            sb.Append(':');
            AppendString(sb, value);
        }

        sb.Append('}');
        return StrictUtf8.GetBytes(sb.ToString());
    }

    /// <summary>Canonical array of opaque strings (no whitespace), in provided order.</summary>
    public static byte[] Array(IEnumerable<string> elements)
    {
        // Elements keep the caller's order and are not validated as keys; an empty sequence gives
        // [].
        ArgumentNullException.ThrowIfNull(elements);
        var sb = new StringBuilder();
        sb.Append('[');
        var first = true;
        foreach (var element in elements)
        {
            if (!first)
            {
                sb.Append(',');
            }

            first = false;
            AppendString(sb, element ?? throw new ArgumentException("Null array element.", nameof(elements)));
        }

        sb.Append(']');
        return StrictUtf8.GetBytes(sb.ToString());
    }

    public static void ValidateKey(string key)
    {
        // Length counts UTF-16 units, which equals bytes here because the loop below admits only
        // ASCII.
        if (string.IsNullOrEmpty(key) || key.Length > MaxKeyLength)
        {
            throw new ArgumentException($"Invalid canonical key '{key}': length must be 1..{MaxKeyLength}.", nameof(key));
        }

        // The first character is held to a narrower rule than the rest, so "1a" or "Ab" fails here
        // even though the loop would accept those characters.
        if (key[0] is < 'a' or > 'z')
        {
            throw new ArgumentException($"Invalid canonical key '{key}': must start with a lower-case ASCII letter.", nameof(key));
        }

        // Any character outside letters and digits throws, including '_' and '-'.
        foreach (var c in key)
        {
            var ascii = c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';
            if (!ascii)
            {
                throw new ArgumentException($"Invalid canonical key '{key}': only [A-Za-z0-9] are permitted.", nameof(key));
            }
        }
    }

    private static void AppendString(StringBuilder sb, string value)
    {
        sb.Append('"');
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\b':
                    sb.Append("\\b");
                    break;
                case '\f':
                    sb.Append("\\f");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else if (char.IsHighSurrogate(c))
                    {
                        // A high surrogate must be followed by a low one; the pair is then copied
                        // as-is and i moves past both halves.
                        if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                        {
                            throw new FormatException("Unpaired high surrogate: canonical encoding rejects lone surrogates.");
                        }

                        sb.Append(c).Append(value[i + 1]);
                        i++;
                    }
                    else if (char.IsLowSurrogate(c))
                    {
                        // This is reached only for a low surrogate with no high surrogate before
                        // it, because the low half of a valid pair is skipped above.
                        throw new FormatException("Unpaired low surrogate: canonical encoding rejects lone surrogates.");
                    }
                    else
                    {
                        sb.Append(c);
                    }

                    break;
            }
        }

        sb.Append('"');
    }
}
