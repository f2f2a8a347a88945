using LanteLin.Service.Drivers;

namespace LanteLin.Tests.Drivers;

public class KernelIdentityGateTests
{
    [Fact]
    public void A_binary_matching_the_manifest_and_signed_by_the_approved_signer_establishes_identity()
    {
        using var package = new DriverPackage();

        var result = new KernelIdentityGate(package, package, package).Evaluate();

        Assert.True(result.Established);
        Assert.Equal(package.BinaryPath, result.ResolvedBinaryPath);
        // Steps are listed in this order. The failure tests below rely on the failing step being
        // the last one recorded.
        Assert.Equal(new[] { "Manifest", "ImagePath", "SizeAndHash", "Authenticode", "Signer" }, result.Steps.Select(s => s.Name));
    }

    [Fact]
    public void A_hash_other_than_the_manifest_fails_at_the_hash_step()
    {
        // A string the length of a SHA-256 hex digest, so the size check still passes and only the
        // hash comparison fails.
        using var package = new DriverPackage { ManifestHash = new string('0', 64) };

        var result = new KernelIdentityGate(package, package, package).Evaluate();

        Assert.False(result.Established);
        Assert.Equal(DriverReasonCode.HashMismatch, result.Reason);
        Assert.Equal("SizeAndHash", result.Steps.Last().Name);
    }

    [Fact]
    public void A_missing_binary_fails_at_the_image_path_step()
    {
        using var package = new DriverPackage();
        // QueryConfig still points at the deleted path, so the gate stops at ImagePath before any
        // hashing.
        File.Delete(package.BinaryPath);

        var result = new KernelIdentityGate(package, package, package).Evaluate();

        Assert.Equal(DriverReasonCode.BinaryNotFound, result.Reason);
        Assert.Equal("ImagePath", result.Steps.Last().Name);
    }

    [Fact]
    public void Another_signer_is_not_trusted()
    {
        // Verify still reports a valid signature. Only the signer name differs.
        using var package = new DriverPackage { Signer = "Someone Else" };

        var result = new KernelIdentityGate(package, package, package).Evaluate();

        Assert.Equal(DriverReasonCode.SignerNotTrusted, result.Reason);
    }
}
