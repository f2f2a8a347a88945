using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LanteLin.Core.Authorization;

/// <summary>
/// Canonical per-target binding. The challenge target, the confirmation bindings, and the
/// token must describe the SAME exact action — a secondary confirmation must never be
/// replayable against a different target. Pure and deterministic.
///
/// Field changes use "field:oldValue->newValue" with raw current/requested values
/// (booleans as true/false, formattable values in the invariant culture); weakening deltas
/// are built from the comparator's tuples, distinct and ordinal sorted. Path
/// canonicalization expands environment variables, rejects relative paths and traversal
/// (never resolved), preserves a UNC prefix, compresses repeated internal separators and
/// drops trailing separators except on drive roots.
/// </summary>
public static class ProtectedTargetCanonicalizer
{
    /// <summary>Fail-closed marker for any malformed/unresolvable target input.</summary>
    public const string Invalid = "\0INVALID";

    // --- targets --------------------------------------------------------------

    /// <summary>Canonical filesystem path target: environment variables are expanded, any
    /// ".." is rejected, relative paths are REJECTED (never resolved against the process
    /// cwd), the path is normalized with Path.GetFullPath, '/' becomes '\', a UNC leading
    /// "\\" is preserved, repeated internal separators compress, and trailing separators are
    /// dropped except on drive roots. Returns "path:" + lower-cased normalized path
    /// (case-insensitive Windows FS semantics). Any failure returns <see cref="Invalid"/>.</summary>
    public static string CanonicalPath(string? value)
    {
        // Every non-Invalid result starts with "path:". None of them can equal Invalid, which
        // starts with a NUL character.
        if (string.IsNullOrWhiteSpace(value)) return Invalid;
        string expanded;
        try { expanded = Environment.ExpandEnvironmentVariables(value.Trim()); }
        catch { return Invalid; }
        // This is a plain substring test, so any name containing "..", not only a ".." segment, is
        // rejected.
        if (expanded.Contains("..", StringComparison.Ordinal)) return Invalid;   // reject traversal before normalization
        string full;
        try
        {
            // The rooted check comes before GetFullPath, so a relative input is never resolved
            // against the working directory.
            if (!Path.IsPathRooted(expanded)) return Invalid;   // reject relative instead of resolving against the cwd
            full = Path.GetFullPath(expanded);
        }
        catch { return Invalid; }
        // "C:/Temp/Sub/" becomes "C:\Temp\Sub\", then has its trailing separator dropped, and
        // gives "path:c:\temp\sub".
        full = full.Replace('/', '\\');
        // Preserve the UNC leading "\\" exactly, then compress any other repeated separator.
        string unc = full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\" : string.Empty;
        string rest = full[unc.Length..];
        while (rest.Contains(@"\\", StringComparison.Ordinal))
            rest = rest.Replace(@"\\", @"\");
        full = unc + rest;
        // Drop the trailing separator (trailing-slash variants are the same file),
        // excluding drive roots (length 3, eg "C:\").
        if (full.Length > 3 && full.EndsWith('\\')) full = full.TrimEnd('\\');
        return "path:" + full.ToLowerInvariant();
    }

    /// <summary>Lower-case the 64-hex digest; anything non-64-hex is Invalid.</summary>
    public static string CanonicalSha256(string? value)
    {
        var d = value?.Trim();
        // Surrounding whitespace is trimmed first. Any length other than 64, or any non-hex
        // character, yields Invalid.
        return string.IsNullOrEmpty(d) || d.Length != 64 || d.Any(c => !Uri.IsHexDigit(c))
            ? Invalid
            : "sha256:" + d.ToLowerInvariant();
    }

    /// <summary>Normalize a GUID id (remove/restore target).</summary>
    public static string CanonicalId(string? value)
    {
        var id = value?.Trim();
        if (string.IsNullOrEmpty(id)) return Invalid;
        // Any GUID spelling, such as braced or upper-case, maps to the same "D" form. Non-GUID ids
        // are kept, only lower-cased.
        return Guid.TryParse(id, out var g) ? "id:" + g.ToString("D").ToLowerInvariant() : "id:" + id.ToLowerInvariant();
    }

    /// <summary>Normalize an auto-allow target to the trimmed, lower-case host in its
    /// ASCII/IDNA form. No "resource:" prefix.</summary>
    public static string CanonicalDomain(string? value)
    {
        var d = value?.Trim();
        if (string.IsNullOrEmpty(d)) return Invalid;
        var host = d;
        // A FULL URL keeps only its host; otherwise strip path, userinfo and port by hand.
        if (d.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(d, UriKind.Absolute, out var uri))
        {
            host = uri.Host;
        }
        else
        {
            var slash = host.IndexOf('/');
            if (slash >= 0) host = host[..slash];
            var at = host.IndexOf('@');                  // drop a pasted URL userinfo (user:pass@host)
            if (at >= 0) host = host[(at + 1)..];
            var colon = host.IndexOf(':');               // drop a pasted port (host:443)
            if (colon >= 0) host = host[..colon];
        }
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (host.Length == 0) return Invalid;
        try
        {
            // A non-ASCII host is converted to its punycode form, so Unicode and ASCII spellings
            // bind to the same target.
            host = new IdnMapping().GetAscii(host);
        }
        catch
        {
            // If the platform cannot map a value, keep the lower-cased host as is.
        }
        return "domain:" + host;
    }

    // --- field transitions ----------------------------------------------------

    /// <summary>"field:oldValue->newValue" with raw current/requested values (booleans
    /// as true/false, formattable values in the invariant culture, null as "null").</summary>
    public static string Transition(string field, object? oldValue, object? newValue)
        => $"{field}:{Fmt(oldValue)}->{Fmt(newValue)}";

    /// <summary>Baseline target "baseline:&lt;type&gt;:&lt;action&gt;" with ":&lt;digest&gt;"
    /// appended when a digest is given; no "resource:" prefix.</summary>
    public static string Baseline(string type, string action, string? digest)
        => digest is { Length: > 0 }
            ? $"baseline:{type}:{action}:{digest}"
            : $"baseline:{type}:{action}";

    /// <summary>Protection-weakening delta from the comparator's per-field tuples: empty
    /// tuples are skipped, the rest are made ordinal-distinct, ordinal sorted and joined by
    /// ';'; no "resource:" prefix.</summary>
    public static string WeakeningDelta(IEnumerable<string> tuples)
    {
        // Given {"b", "a", "", "b"} this returns "delta:a;b". Input with no non-empty tuples
        // returns "delta:".
        var sorted = tuples.Where(t => !string.IsNullOrEmpty(t))
                           .Distinct(StringComparer.Ordinal)
                           .OrderBy(t => t, StringComparer.Ordinal)
                           .ToList();
        return "delta:" + string.Join(";", sorted);
    }

    /// <summary>
    /// The invariant culture keeps numbers stable across machines. For example, 1.5 always formats
    /// as "1.5", never "1,5".
    /// </summary>
    private static string Fmt(object? v) => v switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),   // stable culture for numbers
        _ => v.ToString() ?? "null"                                          // raw
    };

}
