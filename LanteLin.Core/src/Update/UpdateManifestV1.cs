namespace LanteLin.Core.Update;

/// <summary>
/// The closed <c>vg-upd-1</c> signed-update manifest: exactly the payload members of the
/// canonical JSON form, including the <c>keyId</c> signing locator. Authority is this
/// payload bound by the Ed25519 signature (<see cref="UpdateManifestCodecV1"/>).
/// </summary>
public sealed record UpdateManifestV1(
    string KeyId,
    string Product,
    string Channel,
    string Version,
    string MinUpgradableFrom,
    string UpgradeCode,
    string ReleaseId,
    string MsiSha256,
    long MsiSize,
    string MsiUrl,
    DateTimeOffset ReleasedAt)
{
    /// <summary>The only wire schema identifier the client accepts.</summary>
    public const string SchemaVersion = "vg-upd-1";

    /// <summary>The only signature algorithm of <c>vg-upd-1</c>.</summary>
    public const string Algorithm = "Ed25519";
}
