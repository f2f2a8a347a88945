namespace LanteLin.Core.Update;

using System;
using LanteLin.Core.Update.Manifest;

/// <summary>
/// An update package staged to disk and proven byte-exact against an authorized manifest
/// (<see cref="IUpdateStagingService.TryGetAuthenticatedStage"/>). The chained UpdateAuthorization
/// capability (SEC-16/17) — a signature alone is never enough.
/// </summary>
/// <param name="PackagePath">Absolute path of the staged package (<c>&lt;root&gt;/&lt;releaseId&gt;.pkg</c>).</param>
/// <param name="Authenticode">The publisher-identity gate, recorded at staging time.</param>
public sealed record AuthenticatedStage(
  string ReleaseId,
  string Product,
  string Version,
  string UpgradeCode,
  string Sha256,
  long Size,
  string PackagePath,
  AuthenticodeState Authenticode,
  DateTimeOffset StagedAtUtc);
