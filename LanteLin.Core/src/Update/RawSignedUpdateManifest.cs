namespace LanteLin.Core.Update;

// The RAW SIGNED-manifest DTO: the verbatim string-valued members, the signature,
// and the exact canonical bytes the signature covers. There is intentionally NO
// manifest-provided verification key.
public sealed record RawSignedUpdateManifest(
    IReadOnlyDictionary<string, string> Members,
    byte[] Signature,
    byte[] CanonicalManifestBytes);
