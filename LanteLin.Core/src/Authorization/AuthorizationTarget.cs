/*
 * Normalizes a target by trimming and invariant lowercasing, then returns its SHA-256 as uppercase
 * hex; null hashes as empty.
 */
using System.Security.Cryptography;
using System.Text;

namespace LanteLin.Core.Authorization;

public static class AuthorizationTarget
{
    public static string Hash(string target)
    {
        var canonical = (target ?? string.Empty).Trim().ToLowerInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(bytes);
    }
}
