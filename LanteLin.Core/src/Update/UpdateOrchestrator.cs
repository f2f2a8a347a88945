namespace LanteLin.Core.Update;

/// <summary>
/// Background updater's work. Automatic policy stages a signed release and
/// installs it when the machine is idle; any other policy waits on an explicit
/// human approval of the release before installing. Everything else is decided
/// again on each check.
/// </summary>
public sealed class UpdateOrchestrator : IUpdateOrchestrator
{
    /// <summary>
    /// Caps the manifest download at 65,536 bytes.
    /// </summary>
    private const long ManifestMaxBytes = 64 * 1024;

    private readonly Uri _manifestUrl;
    private readonly Func<UpdateClientContext> _client;
    private readonly Func<UpdatePolicy> _policy;
    private readonly Func<bool> _isIdle;
    private readonly IGovernedUpdateFetcher _fetcher;
    private readonly IUpdateManifestVerifier _verifier;
    private readonly IUpdateStagingService _staging;
    private readonly IUpdateInstaller _installer;

    // One check/install runs at a time; a caller arriving while one is in
    // flight gets the current status rather than a second concurrent install.
    private readonly SemaphoreSlim _gate = new(1, 1);

    // release-ids approved by an explicit human gesture.
    private readonly HashSet<string> _approved = new(StringComparer.Ordinal);

    /// <summary>
    /// Volatile so GetStatus, which skips the gate, sees the latest snapshot from other threads.
    /// </summary>
    private volatile UpdateStatus _status = new(UpdateUiState.UpToDate);

    public UpdateOrchestrator(
        Uri manifestUrl,
        Func<UpdateClientContext> client,
        Func<UpdatePolicy> policy,
        Func<bool> isIdle,
        IGovernedUpdateFetcher fetcher,
        IUpdateManifestVerifier verifier,
        IUpdateStagingService staging,
        IUpdateInstaller installer)
    {
        _manifestUrl = manifestUrl ?? throw new ArgumentNullException(nameof(manifestUrl));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _isIdle = isIdle ?? throw new ArgumentNullException(nameof(isIdle));
        _fetcher = fetcher ?? throw new ArgumentNullException(nameof(fetcher));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _staging = staging ?? throw new ArgumentNullException(nameof(staging));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
    }

    public UpdateStatus GetStatus() => _status;

    public async Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken)
    {
        // A zero timeout means callers never wait: a busy gate returns the in-flight status at
        // once.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return _status;

        try
        {
            // Kept so a failed fetch restores the earlier state and adds only a diagnostic, rather
            // than reporting a verify failure.
            var prior = _status;
            _status = new(UpdateUiState.Checking);

            var client = _client();
            var fetched = await _fetcher.FetchBytesAsync(_manifestUrl, ManifestMaxBytes, cancellationToken)
                .ConfigureAwait(false);
            // A fetch error leaves State as it was before the check, so a transient network error
            // does not clear an "Update ready" state.
            if (!fetched.IsOk || fetched.Bytes is null)
                return Set(prior with { DiagnosticDetail = $"manifest-fetch:{fetched.Outcome}" });

            var verification = _verifier.Verify(fetched.Bytes, client);

            // Nothing newer is available; not a failed check.
            if (verification.Outcome == UpdateManifestOutcome.NotAnUpgrade)
                return Set(new(UpdateUiState.UpToDate, DiagnosticDetail: "no-newer-version"));

            if (!verification.IsAuthorized || verification.Manifest is null)
                return Set(new(UpdateUiState.CouldNotVerify, DiagnosticDetail: $"verify:{verification.Outcome}"));

            var releaseId = verification.Manifest.ReleaseId;
            var availableVersion = verification.Manifest.Version;

            _status = new(UpdateUiState.Downloading, releaseId, availableVersion);
            var staged = await _staging.StageAsync(verification, cancellationToken).ConfigureAwait(false);
            if (!staged.IsStaged)
                return Set(new(UpdateUiState.CouldNotVerify, releaseId, availableVersion, $"stage:{staged.Outcome}"));

            var policy = _policy();
            // Only Automatic installs from a check, and then only while idle; Notify always stops
            // at UpdateReady and waits for ApproveAsync.
            var install = policy == UpdatePolicy.Automatic
                       && UpdatePolicyEngine.ShouldInstallNow(policy, userApproved: false, _isIdle());
            if (install)
                return await InstallInternalAsync(releaseId, client, cancellationToken).ConfigureAwait(false);

            return Set(new(UpdateUiState.UpdateReady, releaseId, availableVersion));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<UpdateStatus> ApproveAsync(string releaseId, CancellationToken cancellationToken)
    {
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return _status;

        try
        {
            // The approval is recorded even when the policy is not Notify, so a later InstallAsync
            // for this release is allowed.
            _approved.Add(releaseId);
            return _policy() == UpdatePolicy.Notify
                ? await InstallInternalAsync(releaseId, _client(), cancellationToken).ConfigureAwait(false)
                : _status;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Explicit "install now" (e.g. from the manager). Automatic installs on
    /// request at any time; any other policy requires a human approval for the
    /// release, and without one the request is rejected, never performed.
    /// </summary>
    public async Task<UpdateStatus> InstallAsync(string releaseId, CancellationToken cancellationToken)
    {
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return _status;

        try
        {
            // Under a non-Automatic policy an unapproved release returns the current status
            // unchanged, with no error.
            if (_policy() != UpdatePolicy.Automatic && !_approved.Contains(releaseId))
                return _status;

            return await InstallInternalAsync(releaseId, _client(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UpdateStatus> InstallInternalAsync(
        string releaseId, UpdateClientContext client, CancellationToken cancellationToken)
    {
        // The Installing status drops AvailableVersion, and the final status after the install
        // does not restore it.
        _status = new(UpdateUiState.Installing, releaseId);
        var result = await _installer.InstallAsync(releaseId, client, cancellationToken).ConfigureAwait(false);
        // DiagnosticDetail carries the raw install outcome name next to the state it maps to.
        return Set(new(UpdatePolicyEngine.FromInstall(result.Outcome), releaseId, DiagnosticDetail: result.Outcome.ToString()));
    }

    private UpdateStatus Set(UpdateStatus status)
    {
        _status = status;
        return status;
    }
}
