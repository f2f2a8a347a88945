using System.Text.Json;

namespace LanteLin.Core.WebProtection;

/// <summary>
/// The user's allowlist, kept as a JSON array of lower-case domains. Entries are accepted as a bare
/// domain or a full URL, from which only the host is kept.
/// </summary>
public sealed class JsonUrlAllowlist : IUrlAllowlist
{
    private readonly string _filePath;
    private readonly object _gate = new();
    private SortedSet<string>? _domains;

    public JsonUrlAllowlist(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Allowlist file path is required.", nameof(filePath));
        }
        _filePath = Path.GetFullPath(filePath);
    }

    public IReadOnlyList<string> List()
    {
        lock (_gate)
        {
            return Load().ToArray();
        }
    }

    public string? Add(string domain)
    {
        string? normalized = Normalize(domain);
        if (normalized is null)
        {
            return null;
        }
        lock (_gate)
        {
            if (Load().Add(normalized))
            {
                Save();
            }
        }
        return normalized;
    }

    public bool Remove(string domain)
    {
        string? normalized = Normalize(domain);
        if (normalized is null)
        {
            return false;
        }
        lock (_gate)
        {
            if (!Load().Remove(normalized))
            {
                return false;
            }
            Save();
            return true;
        }
    }

    public bool IsAllowed(string host)
    {
        string? normalized = Normalize(host);
        if (normalized is null)
        {
            return false;
        }
        lock (_gate)
        {
            // "mail.example.com" is covered by "example.com", but "badexample.com" is not.
            return Load().Any(d => normalized == d || normalized.EndsWith("." + d, StringComparison.Ordinal));
        }
    }

    /// <summary>Lower-case ASCII host with no trailing dot, or null when it is not a dotted DNS name.</summary>
    private static string? Normalize(string? value)
    {
        string text = (value ?? string.Empty).Trim();
        if (text.Contains("://", StringComparison.Ordinal))
        {
            text = Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) ? uri.Host : string.Empty;
        }
        text = text.TrimEnd('.').ToLowerInvariant();
        if (text.Length == 0 || !text.Contains('.'))
        {
            return null;
        }
        try
        {
            text = new System.Globalization.IdnMapping().GetAscii(text);
        }
        catch (ArgumentException)
        {
            return null;
        }
        return Uri.CheckHostName(text) == UriHostNameType.Dns ? text : null;
    }

    private SortedSet<string> Load()
    {
        if (_domains is not null)
        {
            return _domains;
        }
        _domains = new SortedSet<string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(_filePath))
            {
                foreach (string entry in JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_filePath)) ?? new List<string>())
                {
                    if (Normalize(entry) is { } d)
                    {
                        _domains.Add(d);
                    }
                }
            }
        }
        catch
        {
            // An unreadable file starts an empty list; the next change rewrites it.
        }
        return _domains;
    }

    private void Save()
    {
        try
        {
            string? directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_domains!.ToArray()));
        }
        catch
        {
            // The in-memory list stays authoritative for this session.
        }
    }
}
