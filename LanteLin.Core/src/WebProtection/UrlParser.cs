using System.Collections.Generic;
using System.Linq;

namespace LanteLin.Core.WebProtection;

/// <summary>
/// El resultado del parseo del URL: las propiedades que evalúa
/// <see cref="HeuristicUrlProvider"/> (IP literal, punycode, host no-ASCII, puerto
/// explícito, esquema, registrable domain, etiquetas del host).
/// </summary>
public sealed record ParsedUrl(
    bool IsValid,
    string RawUrl,
    string Scheme,
    string Host,
    string? UserInfo,
    int Port,
    bool IsDefaultPort,
    bool IsIpLiteral,
    bool IsPunycode,
    bool HasNonAsciiHost,
    IReadOnlyList<string> Labels,
    string Path,
    string Query);

/// <summary>Parseo puro de URLs (sin red). <see cref="Parse"/> no arroja por URLs malformado (<c>IsValid=false</c>).</summary>
public static class UrlParser
{
    /// <summary>Parsea un URL bruto. Devuelve <c>IsValid=false</c> si no es un URI absoluto.</summary>
    public static ParsedUrl Parse(string raw)
    {
        // A null input becomes an empty string, so Parse never throws and the invalid result still
        // carries the trimmed raw text.
        string trimmed = (raw ?? string.Empty).Trim();
        if (!System.Uri.TryCreate(trimmed, System.UriKind.Absolute, out System.Uri? uri))
        {
            // Invalid results report port 0 with IsDefaultPort true, so port checks never flag a
            // URL that failed to parse.
            return new ParsedUrl(false, trimmed, string.Empty, string.Empty, null, 0, true, false, false, false,
                System.Array.Empty<string>(), string.Empty, string.Empty);
        }

        string host = uri.Host ?? string.Empty;
        string[] labels = host.Split('.', System.StringSplitOptions.RemoveEmptyEntries);
        // Only IPv4 and IPv6 host types count as IP literals; other host types are treated as
        // names.
        bool isIp = uri.HostNameType is System.UriHostNameType.IPv4 or System.UriHostNameType.IPv6;
        // Any label with the "xn--" prefix marks the host as punycode, matched without regard to
        // case.
        bool isPunycode = host.Contains("xn--", System.StringComparison.OrdinalIgnoreCase);
        // Any character above 127 marks the host as non-ASCII.
        bool nonAscii = host.Any(static c => c > 127);

        return new ParsedUrl(
            IsValid: true,
            RawUrl: trimmed,
            Scheme: uri.Scheme,
            Host: host,
            UserInfo: string.IsNullOrEmpty(uri.UserInfo) ? null : uri.UserInfo,
            Port: uri.Port,
            IsDefaultPort: uri.IsDefaultPort,
            IsIpLiteral: isIp,
            IsPunycode: isPunycode,
            HasNonAsciiHost: nonAscii,
            Labels: labels,
            Path: uri.AbsolutePath ?? string.Empty,
            Query: uri.Query ?? string.Empty);
    }
}
