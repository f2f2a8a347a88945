namespace LanteLin.Core.Update;

// The governed PINNED trust anchor: the raw Ed25519 public keys the client trusts,
// indexed by key id. A release manifest must be signed by a key whose id is
// present here; an unknown/unpinned signing key refuses verification.
//
// The verifier requires the raw KEY (32 B) + SIGNATURE (64 B). An RFC 8410 SPKI
// wrapper is a DIFFERENT byte string; pin the RAW key, never the SPKI.
public static class UpdateTrustAnchor
{
    // Governed PINNED anchors: key id -> raw 32-byte Ed25519 public key.
    // Only the public key is pinned; test keys are never pinned on the prod path.
    public static IReadOnlyDictionary<string, byte[]> Anchors() => Production;

    // Production pins: the governed PRODUCTION signing anchor only.
    public static IReadOnlyDictionary<string, byte[]> Production { get; } =
        new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["vg-upd-2026-1"] = Convert.FromHexString(
                "dc7df8a5052e82c1540860284eef90d4f692cae8a1587b979995e7323609aeef"),
        };
}
