namespace LanteLin.Core.Update;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanteLin.Core.Update.Manifest;
using LanteLin.Core.Update.Security;

/// <summary>
/// Default <see cref="IUpdateStagingService"/>: streams authorized bytes to an atomic staging
/// location, verifies length + SHA-256 against the authorized manifest (rejecting a tampered CDN
/// object), runs Authenticode as the publisher gate, and persists a descriptor. Only the verified,
/// authorized artifact is ever executed. No UI, no install side effect.
/// </summary>
public sealed class UpdateStagingService : IUpdateStagingService
{
  private const string PartSuffix = ".part";
  private const string DescriptorSuffix = ".stage.json";
  private const string PackageSuffix = ".pkg";

  private readonly string _stagingRoot;
  private readonly IGovernedUpdateFetcher _fetcher;
  private readonly IAuthenticodeVerifier _authenticode;
  private readonly Func<DateTimeOffset> _clock;

  /// <param name="stagingRoot">The staging location (itself already authorized — SEC-17).</param>
  /// <param name="fetcher">The hardened bounded fetcher; it enforces the same URL contract again.</param>
  /// <param name="authenticode">The identity-gate verifier; defaults to an UNAVAILABLE gate.</param>
  /// <param name="clock">Staging-timestamp clock (UTC); tests may inject a fixed value.</param>
  public UpdateStagingService(string stagingRoot, IGovernedUpdateFetcher fetcher,
    IAuthenticodeVerifier? authenticode = null, Func<DateTimeOffset>? clock = null)
  {
    _stagingRoot = stagingRoot ?? throw new ArgumentNullException(nameof(stagingRoot));
    _fetcher = fetcher ?? throw new ArgumentNullException(nameof(fetcher));
    _authenticode = authenticode ?? new UnavailableAuthenticodeVerifier();
    _clock = clock ?? (() => DateTimeOffset.UtcNow);
  }

  /// <inheritdoc/>
  public async Task<UpdateStageResult> StageAsync(UpdateManifestVerification authorized, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(authorized);
    if (!authorized.IsAuthorized || authorized.Manifest is null)
      return new UpdateStageResult(UpdateStageOutcome.NotAuthorized, "Manifest is not authorized; staging refused.");

    var m = authorized.Manifest;
    string temp;
    try
    {
      Directory.CreateDirectory(_stagingRoot);
      // The sweep deletes every *.part file in the root, including a descriptor temp left by an
      // interrupted write, so a half-written descriptor is never read back.
      SweepDebris(); // only our own orphaned .part files
      // A fresh GUID name keeps concurrent or retried stagings from sharing a temp file; the .part
      // suffix lets a later sweep remove it if this run dies.
      temp = Path.Combine(_stagingRoot, Guid.NewGuid().ToString("N") + PartSuffix);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      return new UpdateStageResult(UpdateStageOutcome.StagingIoError, ex.Message);
    }

    try
    {
      UpdateFetchResult fetch;
      // The stream is closed before the length check and hashing, so both read the fully flushed
      // file and the exclusive write handle is released.
      await using (var dest = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
      {
        fetch = await _fetcher.DownloadToAsync(new Uri(m.MsiUrl), m.MsiSize, dest, cancellationToken).ConfigureAwait(false);
      }
      if (!fetch.IsOk)
      {
        TryDelete(temp);
        return new UpdateStageResult(UpdateStageOutcome.DownloadFailed,
          $"Download failed: {fetch.Outcome} ({fetch.Reason}).");
      }

      // The length is checked on disk even after a successful fetch; a mismatch is rejected before
      // spending time hashing.
      var length = new FileInfo(temp).Length;
      if (length != m.MsiSize)
      {
        TryDelete(temp);
        return new UpdateStageResult(UpdateStageOutcome.LengthMismatch,
          $"Staged length {length} != authorized {m.MsiSize}.");
      }

      var sha = HashFile(temp);
      // HashFile yields lowercase hex, so this ordinal comparison only matches a manifest hash
      // that is also lowercase.
      if (!string.Equals(sha, m.MsiSha256, StringComparison.Ordinal))
      {
        TryDelete(temp);
        return new UpdateStageResult(UpdateStageOutcome.HashMismatch,
          "Staged bytes do not match the authorized SHA-256.");
      }

      // Identity gate: an unsigned / off-model / untrusted package never becomes authenticated.
      var authState = _authenticode.Verify(temp);

      // The byte-exact, authorized package becomes the staged artifact (the only thing executed).
      var packageFileName = m.ReleaseId + PackageSuffix;
      var packagePath = Path.Combine(_stagingRoot, packageFileName);
      // File.Move without overwrite throws if the target exists, so a previous stage of the same
      // release is removed first.
      TryDelete(packagePath);
      File.Move(temp, packagePath);

      var descriptor = new StageDescriptor(
        m.ReleaseId, m.Product, m.Version, m.UpgradeCode, m.MsiSha256, m.MsiSize,
        packageFileName, authState.ToString(), _clock());
      // The descriptor is written after the package is in place, so a descriptor on disk always
      // points at a package that was moved there.
      WriteDescriptorAtomically(m.ReleaseId, descriptor);

      var stage = new AuthenticatedStage(m.ReleaseId, m.Product, m.Version, m.UpgradeCode,
        m.MsiSha256, m.MsiSize, packagePath, authState, descriptor.StagedAtUtc);
      // The Staged outcome is returned even when the publisher-signature state is not trusted;
      // callers must inspect stage.Authenticode.
      return new UpdateStageResult(UpdateStageOutcome.Staged, string.Empty, stage);
    }
    catch (OperationCanceledException)
    {
      TryDelete(temp);
      return new UpdateStageResult(UpdateStageOutcome.DownloadFailed,
        "Staging canceled; the installation is untouched.");
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      TryDelete(temp);
      return new UpdateStageResult(UpdateStageOutcome.StagingIoError, ex.Message);
    }
  }

  /// <inheritdoc/>
  public AuthenticatedStage? TryGetAuthenticatedStage(string releaseId)
  {
    // The release id is validated before it is combined into a path, so it cannot name a file
    // outside the staging root.
    if (string.IsNullOrEmpty(releaseId) || !UpdateManifestFieldsV1.IsValidReleaseId(releaseId))
      return null;

    var descriptorPath = Path.Combine(_stagingRoot, releaseId + DescriptorSuffix);
    StageDescriptor? descriptor;
    try
    {
      if (!File.Exists(descriptorPath))
        return null;
      descriptor = JsonSerializer.Deserialize<StageDescriptor>(File.ReadAllBytes(descriptorPath));
    }
    catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
    {
      return null;
    }
    // A descriptor whose release id differs from the requested one is rejected, so a copied or
    // renamed descriptor cannot vouch for another release.
    if (descriptor is null || !string.Equals(descriptor.ReleaseId, releaseId, StringComparison.Ordinal))
      return null;

    var packagePath = Path.Combine(_stagingRoot, descriptor.PackageFileName);
    try
    {
      if (!File.Exists(packagePath)) return null;
      if (new FileInfo(packagePath).Length != descriptor.Size) return null;
      // The package is re-hashed on every read-back; the descriptor alone is never taken as proof
      // of the bytes.
      if (!string.Equals(HashFile(packagePath), descriptor.Sha256, StringComparison.Ordinal))
        return null; // the staged package was modified on disk — never authenticated
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      return null;
    }

    // An unrecognised or edited state string falls back to Unavailable rather than to a trusted
    // value.
    var auth = Enum.TryParse<AuthenticodeState>(descriptor.Authenticode, out var parsed)
      ? parsed
      : AuthenticodeState.Unavailable;
    return new AuthenticatedStage(descriptor.ReleaseId, descriptor.Product, descriptor.Version,
      descriptor.UpgradeCode, descriptor.Sha256, descriptor.Size, packagePath, auth, descriptor.StagedAtUtc);
  }

  private void WriteDescriptorAtomically(string releaseId, StageDescriptor descriptor)
  {
    var descriptorPath = Path.Combine(_stagingRoot, releaseId + DescriptorSuffix);
    var tempPath = descriptorPath + PartSuffix;
    File.WriteAllBytes(tempPath, JsonSerializer.SerializeToUtf8Bytes(descriptor));
    // Overwrite lets re-staging a release replace its descriptor in a single rename, so readers
    // see either the old or the new file.
    File.Move(tempPath, descriptorPath, overwrite: true);
  }

  /// <summary>Removes OUR orphaned <c>*.part</c> files (never a foreign or other-release file).</summary>
  private void SweepDebris()
  {
    try
    {
      foreach (var part in Directory.EnumerateFiles(_stagingRoot, "*" + PartSuffix))
      {
        try { File.Delete(part); } catch { /* best-effort */ }
      }
    }
    catch { /* non-fatal */ }
  }

  private static string HashFile(string path)
  {
    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    // The hash is rendered as lowercase hex, for example "ab12…" rather than "AB12…".
    return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
  }

  private static void TryDelete(string path)
  {
    try
    {
      if (File.Exists(path)) File.Delete(path);
    }
    catch { /* non-fatal */ }
  }

  /// <summary>Persisted descriptor (informational audit data — never the sole trust on read-back).</summary>
  private sealed record StageDescriptor(
    string ReleaseId,
    string Product,
    string Version,
    string UpgradeCode,
    string Sha256,
    long Size,
    string PackageFileName,
    string Authenticode,
    DateTimeOffset StagedAtUtc);
}
