namespace LanteLin.Core.Update;

/// <summary>Verifies a signed release manifest against the pinned anchors and this installation.</summary>
public interface IUpdateManifestVerifier
{
    UpdateManifestVerification Verify(ReadOnlySpan<byte> document, UpdateClientContext client);
}
