using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>
/// The central resolver's verdict on a target. <see cref="Kind"/> distinguishes a definite answer
/// from an unresolvable one so a caller cannot read "not protected" out of an empty operation list:
/// <see cref="Malformed"/> must be treated as protected.
/// </summary>
public enum ProtectionResolutionKind
{
    /// <summary>No covering rule was found; the caller may proceed unauthenticated.</summary>
    NotProtected,
    /// <summary>The target is protected; the operation is known.</summary>
    Protected,
    /// <summary>The target path was malformed or could not be canonicalised; fail closed.</summary>
    Malformed,
}

/// <summary>
/// What a protection resolution said about a target. The primary operation is taken from the
/// operations sorted ascending, so two callers with the same rules agree on the same primary.
/// </summary>
public sealed record ResolvedProtection(
    ProtectionResolutionKind Kind,
    IReadOnlyList<ProtectedOperationId> Operations,
    string CanonicalTarget)
{
    /// <summary>The verdict for a target that no rule covers.</summary>
    public static readonly ResolvedProtection NotProtected = new(
        ProtectionResolutionKind.NotProtected, Array.Empty<ProtectedOperationId>(), string.Empty);

    /// <summary>The unresolvable, fail-closed verdict.</summary>
    public static readonly ResolvedProtection Malformed = new(
        ProtectionResolutionKind.Malformed, Array.Empty<ProtectedOperationId>(), string.Empty);

    /// <summary>A protected verdict over <paramref name="target"/>.</summary>
    public static ResolvedProtection Protect(string target, params ProtectedOperationId[] ops) =>
        new(ProtectionResolutionKind.Protected, ops, target);

    /// <summary>
    /// The operation with the smallest enum value; zero when the verdict carries none.
    /// </summary>
    public ProtectedOperationId PrimaryOperation =>
        Operations.Count == 0 ? default : Operations.OrderBy(o => (int)o).First();
}
