/*
 * Checks that the installed driver binary is the one the signed manifest describes, recording one
 * step per check. The manifest supplies the expected file name, size and hash. The service control
 * manager supplies the image path, which is resolved and must exist. The file is then hashed, its
 * signature verified, and the signer's subject compared with the approved authority. Any failure
 * returns at once with the steps so far, plus the path and signer if they had been found.
 */
using System.Security.Cryptography;
using LanteLin.Contracts;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Establishes the installed driver's identity, one recorded step each: the signed
/// manifest's entry for this package, the SCM image path resolved to the expected binary, the
/// binary's size and SHA-256 against the manifest, its Authenticode signature, and the approved
/// signer. The first failing step ends the evaluation with its reason.
/// </summary>
public sealed class KernelIdentityGate
{
    private const string Phase = "Identity";

    private readonly ISignedArtifactManifestSource _manifest;
    private readonly IKernelServiceController _scm;
    private readonly IAuthenticodeVerifier _authenticode;

    public KernelIdentityGate(ISignedArtifactManifestSource manifest, IKernelServiceController scm, IAuthenticodeVerifier authenticode)
    {
        _manifest = manifest;
        _scm = scm;
        _authenticode = authenticode;
    }

    public IdentityGateResult Evaluate()
    {
        var steps = new List<DriverGateStepDto>();
        string? path = null;
        string? signer = null;

        // Appends the failing step and builds the result from the current path and signer, which
        // are still null if the failure came before they were set.
        IdentityGateResult Fail(string step, DriverReasonCode reason)
        {
            steps.Add(Step(steps.Count + 1, step, reason));
            return new IdentityGateResult(false, reason, steps, path, signer);
        }

        var load = _manifest.Load();
        // A load that returns no manifest yet claims Ok is reported as ManifestInvalid, so a
        // failed step never carries Ok.
        if (load.Manifest is null) return Fail("Manifest", load.Reason == DriverReasonCode.Ok ? DriverReasonCode.ManifestInvalid : load.Reason);
        ManifestArtifact? artifact = load.Manifest.Find(KernelDriverIdentity.ArtifactId, KernelDriverIdentity.PackVersion);
        if (artifact is null) return Fail("Manifest", DriverReasonCode.ManifestEntryMissing);
        ManifestFileIdentity? expected = artifact.Files.FirstOrDefault(f =>
            string.Equals(f.Name, KernelDriverIdentity.BinaryFileName, StringComparison.OrdinalIgnoreCase));
        if (expected is null) return Fail("Manifest", DriverReasonCode.IdentityNameMismatch);
        // The Manifest step is recorded only once, after all three manifest checks have passed.
        steps.Add(Step(steps.Count + 1, "Manifest", DriverReasonCode.Ok));

        var (config, configReason) = _scm.QueryConfig(KernelDriverIdentity.ServiceName);
        if (config is null) return Fail("ImagePath", configReason);
        var (resolved, pathReason) = ServiceBinaryPath.Resolve(config.ImagePath, KernelDriverIdentity.BinaryFileName);
        if (resolved is null) return Fail("ImagePath", pathReason);
        path = resolved;
        // The resolved path is kept even when the file is absent, so the failing result still
        // reports where it looked.
        if (!File.Exists(path)) return Fail("ImagePath", DriverReasonCode.BinaryNotFound);
        steps.Add(Step(steps.Count + 1, "ImagePath", DriverReasonCode.Ok));

        if (!MatchesSizeAndHash(path, expected)) return Fail("SizeAndHash", DriverReasonCode.HashMismatch);
        steps.Add(Step(steps.Count + 1, "SizeAndHash", DriverReasonCode.Ok));

        AuthenticodeResult signature = _authenticode.Verify(path);
        if (!signature.Valid)
            return Fail("Authenticode", signature.Reason == DriverReasonCode.Ok ? DriverReasonCode.SignatureInvalid : signature.Reason);
        signer = signature.SignerSubject;
        steps.Add(Step(steps.Count + 1, "Authenticode", DriverReasonCode.Ok));

        if (signer is null) return Fail("Signer", DriverReasonCode.IdentitySignerMissing);
        // Ordinal comparison, so the subject must match the approved authority exactly, including
        // case.
        if (!string.Equals(signer, KernelDriverIdentity.ApprovedSignerAuthority, StringComparison.Ordinal))
            return Fail("Signer", DriverReasonCode.SignerNotTrusted);
        steps.Add(Step(steps.Count + 1, "Signer", DriverReasonCode.Ok));

        return new IdentityGateResult(true, DriverReasonCode.Ok, steps, path, signer);
    }

    private static bool MatchesSizeAndHash(string path, ManifestFileIdentity expected)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // Size is compared first, so a file of the wrong length is rejected without being
            // hashed.
            if (stream.Length != expected.Bytes) return false;
            // Convert.ToHexString yields upper-case hex, so the comparison ignores case to accept
            // a manifest hash written either way.
            string actual = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(actual, expected.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure to open or read the file is reported as a mismatch.
            return false;
        }
    }

    /// <summary>
    /// A passed step carries no reason name or cause, and a failed one carries both from
    /// DriverReasonCodes. The phase defaults to Identity, and the capability gate passes its own
    /// phase.
    /// </summary>
    internal static DriverGateStepDto Step(int number, string name, DriverReasonCode reason, string phase = Phase) =>
        reason == DriverReasonCode.Ok
            ? new DriverGateStepDto(number, name, phase, DriverGateOutcome.Passed, null, null)
            : new DriverGateStepDto(number, name, phase, DriverGateOutcome.Failed, DriverReasonCodes.Name(reason), DriverReasonCodes.Cause(reason));
}
