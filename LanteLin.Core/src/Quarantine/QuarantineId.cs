namespace LanteLin.Core.Quarantine;

/// <summary>
/// Quarantine item identifiers. They double as the vault's on-disk path
/// segments, so they MUST be strict 32-char hex to keep path joins
/// safe (no separators / no "..").
/// </summary>
public static class QuarantineId
{
    /// <summary>A fresh 32-char lowercase-hex id (collision-free GUID).</summary>
    public static string New() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// True for a non-empty 32-char hex id with no path characters. Prevents path
    /// traversal when the id is used to build a vault path.
    /// </summary>
    public static bool IsValid(string id)
    {
        // Non-empty, 32 chars, lowercase/uppercase hex only.
        return !string.IsNullOrWhiteSpace(id) &&
               Guid.TryParseExact(id, "N", out _);
    }

    /// <summary>Throws <see cref="ArgumentException"/> when the id is unsafe.</summary>
    public static string Validate(string id, string paramName)
    {
        // The id is rejected before any path is built from it, so a caller never joins an
        // unchecked segment onto the vault root.
        if (!IsValid(id))
            throw new ArgumentException($"Invalid quarantine id: '{id}'.", paramName);
        // Returning the id lets callers validate and assign in one expression.
        return id;
    }
}
