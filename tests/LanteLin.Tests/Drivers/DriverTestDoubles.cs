/*
 * Test doubles for the driver lifecycle. DriverPackage writes a small binary into a fresh temp
 * folder and acts as the manifest source, the service controller and the Authenticode verifier, so
 * one object feeds every identity check consistently. The manifest names the binary's real hash
 * and size, the service config points at that binary, and the signature check reports an approved
 * signer. AnsweringKernelClient stands for a present, healthy driver on a platform that meets
 * every capability check.
 */
using System.Security.Cryptography;
using LanteLin.Kernel.Contracts;
using LanteLin.Service.Drivers;

namespace LanteLin.Tests.Drivers;

/// <summary>A driver package the test writes: a binary under a temp folder and a manifest naming its size and hash.</summary>
internal sealed class DriverPackage : IDisposable, ISignedArtifactManifestSource, IKernelServiceController, IAuthenticodeVerifier
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("lantelin-drivers-").FullName;
    public string BinaryPath => Path.Combine(Folder, KernelDriverIdentity.BinaryFileName);
    /// <summary>
    /// Upper-case hex SHA-256 of the binary as written; overwriting it makes the manifest disagree
    /// with the file.
    /// </summary>
    public string ManifestHash { get; set; }
    /// <summary>
    /// Only Verify returns this; the manifest always names the approved authority.
    /// </summary>
    public string Signer { get; set; } = KernelDriverIdentity.ApprovedSignerAuthority;

    public DriverPackage()
    {
        // Writes eight bytes, matching the size the manifest states.
        File.WriteAllBytes(BinaryPath, new byte[] { 0x4D, 0x5A, 1, 2, 3, 4, 5, 6 });
        ManifestHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(BinaryPath)));
    }

    /// <summary>
    /// The $$ raw string makes {{...}} the interpolation holes so single braces stay literal JSON.
    /// The size 8 is fixed here and must change with the bytes the constructor writes.
    /// </summary>
    public ManifestLoadResult Load() => ManifestParser.Parse($$"""
        { "manifestVersion": 1, "artifacts": [ { "id": "{{KernelDriverIdentity.ArtifactId}}", "packVersion": "{{KernelDriverIdentity.PackVersion}}",
          "files": [ { "name": "{{KernelDriverIdentity.BinaryFileName}}", "sha256": "{{ManifestHash}}", "bytes": 8 } ],
          "signature": { "authority": "{{KernelDriverIdentity.ApprovedSignerAuthority}}" } } ] }
        """);

    /// <summary>
    /// Reports the expected service type, start type and error control with the package binary as
    /// the image path, so config checks pass.
    /// </summary>
    public (KernelServiceConfig? config, DriverReasonCode reason) QueryConfig(string serviceName) =>
        (new KernelServiceConfig(KernelDriverIdentity.ExpectedServiceType, KernelDriverIdentity.ExpectedStartType,
            KernelDriverIdentity.ExpectedErrorControl, BinaryPath), DriverReasonCode.Ok);

    public (KernelServiceRunState state, DriverReasonCode reason) QueryState(string serviceName) => (KernelServiceRunState.Running, DriverReasonCode.Ok);
    public DriverReasonCode Start(string serviceName, TimeSpan timeout) => DriverReasonCode.Ok;
    public DriverReasonCode Stop(string serviceName, TimeSpan timeout) => DriverReasonCode.Ok;

    public AuthenticodeResult Verify(string filePath) => new(true, Signer, DriverReasonCode.Ok);

    /// <summary>
    /// Deletes the temp folder and everything in it.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, recursive: true);
}

/// <summary>A kernel driver that answers: present, contract version 1, healthy, with a settable callback mask.</summary>
internal sealed class AnsweringKernelClient : IKernelDriverClient, IPlatformEnvironment
{
    /// <summary>
    /// Reported back as the registered callbacks in the event stats; a mask of 0 makes that
    /// readback fail in the lifecycle tests.
    /// </summary>
    public uint CallbackMask { get; set; } = KernelIoctl.CallbackProcess | KernelIoctl.CallbackImage;

    public bool IsDriverAvailable() => true;
    public KernelDriverAvailability GetAvailability() => KernelDriverAvailability.Available;
    /// <summary>
    /// Major 1 and minor 2 are what the lifecycle reports as version "1.2".
    /// </summary>
    public KernelVersion? GetVersion() => new KernelVersion { StructVersion = 1, DriverMajor = 1, DriverMinor = 2, ProtocolVersion = KernelIoctl.ContractVersion };
    public KernelHealth? GetHealth() => new KernelHealth { StructVersion = 1, State = KernelIoctl.StateHealthy };
    public KernelDiagnostics? GetDiagnostics() => new KernelDiagnostics { StructVersion = 1 };
    public KernelEventStats? GetEventStats() => new KernelEventStats { Capacity = 1024, CallbackRegistered = CallbackMask };
    public KernelEventDrain DrainEvents(int maxEvents) => new(0, 0, 0, 0, Array.Empty<KernelEvent>());
    public KernelProcessSet GetProcessSet() => KernelProcessSet.Empty;

    public bool IsSupportedOs(out string detail) { detail = "test"; return true; }
    public bool IsSecureBootEnabled() => true;
    public bool IsHvciRunning() => true;
}
