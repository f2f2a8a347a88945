namespace LanteLin.Core.Update;

public sealed record UpdateInstallResult(
    UpdateInstallOutcome Outcome,
    string Reason,
    int? MsiExitCode = null)
{
    /// <summary>
    /// A restart-required install (msiexec 3010) still counts as success.
    /// </summary>
    public bool IsSuccess =>
        Outcome is UpdateInstallOutcome.Installed or UpdateInstallOutcome.InstalledRestartRequired;
}

// The ONLY path by which the resident service may install a staged MSI. It
// re-checks every precondition (every one fail-closed) before invoking msiexec;
// an untrusted or stale candidate is refused before anything is installed.
public sealed class ControlledUpdateInstaller : IUpdateInstaller
{
    private readonly IUpdateStagingService _staging;
    private readonly IAuthenticodeVerifier _authenticode;
    private readonly IMsiInvoker _invoker;

    public ControlledUpdateInstaller(
        IUpdateStagingService staging,
        IAuthenticodeVerifier authenticode,
        IMsiInvoker invoker)
    {
        _staging = staging ?? throw new ArgumentNullException(nameof(staging));
        _authenticode = authenticode ?? throw new ArgumentNullException(nameof(authenticode));
        _invoker = invoker ?? throw new ArgumentNullException(nameof(invoker));
    }

    public async Task<UpdateInstallResult> InstallAsync(
        string releaseId, UpdateClientContext client, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);

        // Release id shape is checked before any staging lookup so a malformed id never reaches
        // the store.
        if (!UpdateManifestFieldsV1.IsValidReleaseId(releaseId))
            return new UpdateInstallResult(UpdateInstallOutcome.Refused, "Malformed release id.");

        // 1) The hash-bound staged record must exist AND still verify against its
        //    own stored expected values (detects post-verification tampering).
        var stage = _staging.TryGetAuthenticatedStage(releaseId);
        // A null stage covers both a missing record and one that no longer verifies; both are
        // reported as UnknownRelease.
        if (stage is null)
            return new UpdateInstallResult(UpdateInstallOutcome.UnknownRelease,
                "No authenticated staged candidate for this release (or it no longer verifies).");

        // 2) Authenticode must be ESTABLISHED on the exact staged MSI path.
        if (_authenticode.Verify(stage.PackagePath) != AuthenticodeState.Verified)
            return new UpdateInstallResult(UpdateInstallOutcome.AuthenticodeNotEstablished,
                "Authenticode is not established for the staged package; installation refused before elevation.");

        // 3) Product identity.
        if (!string.Equals(stage.Product, client.Product, StringComparison.Ordinal))
            return new UpdateInstallResult(UpdateInstallOutcome.ProductMismatch,
                $"Staged package is for product '{stage.Product}', this installation is '{client.Product}'.");

        // 4) MSI UpgradeCode lineage: the staged package's UpgradeCode (from its
        //    hash-bound record) MUST equal the installed product's UpgradeCode.
        //    Canonicalize both sides first (braces + case) so an equivalent GUID in
        //    a different textual form cannot cause a FALSE refusal; invalid => null.
        var stagedUpgradeCode = UpdateManifestFieldsV1.NormalizeUpgradeCode(stage.UpgradeCode);
        // Normalization returns null for an invalid GUID on either side, and any null refuses the
        // install rather than comparing.
        var installedUpgradeCode = UpdateManifestFieldsV1.NormalizeUpgradeCode(client.InstalledUpgradeCode);
        if (stagedUpgradeCode is null || installedUpgradeCode is null ||
            !string.Equals(stagedUpgradeCode, installedUpgradeCode, StringComparison.Ordinal))
        {
            return new UpdateInstallResult(UpdateInstallOutcome.UpgradeCodeMismatch,
                "Staged package UpgradeCode does not match the installed product's UpgradeCode.");
        }

        // 5) Anti-replay: only a strict upgrade is ever installable.
        if (!UpdateManifestFieldsV1.IsStrictUpgrade(stage.Version, client.InstalledVersion))
            return new UpdateInstallResult(UpdateInstallOutcome.NotAnUpgrade,
                $"Staged version '{stage.Version}' is not strictly newer than installed '{client.InstalledVersion}'.");

        // 6) Invoke msiexec.
        int exit;
        // Every check above runs before this point, so msiexec is reached only after all five
        // pass, in this order.
        try
        {
            exit = await _invoker.InvokeAsync(stage.PackagePath, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during install reports InstallFailed; the package may have been partly
            // applied before the wait was abandoned.
            return new UpdateInstallResult(UpdateInstallOutcome.InstallFailed, "Installation canceled.");
        }
        catch (Exception ex)
        {
            return new UpdateInstallResult(UpdateInstallOutcome.InstallFailed, ex.Message);
        }

        // Exit 0 and 3010 are the only codes treated as installed; any other code, including a
        // negative one, is InstallFailed with the code kept.
        return exit switch
        {
            0 => new UpdateInstallResult(UpdateInstallOutcome.Installed, string.Empty, 0),
            3010 => new UpdateInstallResult(UpdateInstallOutcome.InstalledRestartRequired,
                "Restart required to complete the update.", 3010),
            _ => new UpdateInstallResult(UpdateInstallOutcome.InstallFailed, $"Installer exit code {exit}.", exit),
        };
    }
}

// The real msiexec invoker: a quiet install of the staged package.
public sealed class MsiexecInvoker : IMsiInvoker
{
    public async Task<int> InvokeAsync(string serviceResolvedPackagePath, CancellationToken cancellationToken)
    {
        // An empty or missing path throws, which InstallAsync turns into InstallFailed.
        if (string.IsNullOrEmpty(serviceResolvedPackagePath) || !File.Exists(serviceResolvedPackagePath))
            throw new FileNotFoundException("Staged package not found.", serviceResolvedPackagePath);

        var psi = new System.Diagnostics.ProcessStartInfo("msiexec.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Argv form (no manual quoting).
        psi.ArgumentList.Add("/i");
        // Passed as a separate argument so a path containing spaces or quotes stays one argument
        // to msiexec.
        psi.ArgumentList.Add(serviceResolvedPackagePath);
        // /qn runs with no UI, so nothing can prompt the user during install.
        psi.ArgumentList.Add("/qn");

        using var proc = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("msiexec did not start.");
        // Canceling this wait abandons the wait only; it does not stop msiexec.
        await proc.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return proc.ExitCode;
    }
}
