using System.Security.Cryptography;
using System.Text;

namespace LanteLin.Core.Licensing;

/// <summary>
/// Deriva el identificador de instalación combinando un soft salt persistente (almacenado por un
/// <see cref="IInstallationSaltStore"/>) con atributos DURABLES de la instancia (nunca MAC address ni marcas
/// efímeras), normalizándolos de forma determinista y hasheándolos con SHA-256.
/// </summary>
public sealed class MachineBoundInstallationIdProvider : IInstallationIdProvider
{
    private readonly IMachineAttributeSource _attributes;
    private readonly IInstallationSaltStore _saltStore;

    public MachineBoundInstallationIdProvider(
        IMachineAttributeSource attributes,
        IInstallationSaltStore saltStore)
    {
        _attributes = attributes ?? throw new ArgumentNullException(nameof(attributes));
        _saltStore = saltStore ?? throw new ArgumentNullException(nameof(saltStore));
    }

    /// <summary>
    /// Los atributos se normalizan (recorta espacios, minúsculas ordinales) y se ordenan antes de hashear, de
    /// modo que mientras el soft salt y los atributos durables se mantengan, el id es estable entre llamadas.
    /// </summary>
    public string GetInstallationId()
    {
        // The salt is read or created before hashing; deleting the salt file yields a new random
        // salt and therefore a different installation id.
        var salt = _saltStore.GetOrCreateSalt();

        // A null attribute list counts as empty, so the id then depends only on the salt. Blank
        // entries are dropped so they cannot change the hash.
        var normalized = (_attributes.GetDurableAttributes() ?? Array.Empty<string>())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim().ToLowerInvariant())
            .OrderBy(a => a, StringComparer.Ordinal)
            .ToArray();

        // Newlines separate prefix, salt and attributes; changing the prefix text or separator
        // changes every existing id.
        var material = "vg-install-v1\n" + salt + "\n" + string.Join("\n", normalized);
        var bytes = Encoding.UTF8.GetBytes(material);
        var hash = SHA256.HashData(bytes);
        // 32 SHA-256 bytes become 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
