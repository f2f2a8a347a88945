/*
 * Serves the licence activation commands by handing each one to LicenseActivationService, then
 * passing any returned status through WithTrial. WithTrial asks LocalTrialAuthority for the trial
 * only when no licence is installed. Because the first evaluation of an eligible product saves a
 * new trial state, a plain status read can start the trial clock. AcknowledgeTrialNoticeAsync
 * records the dismissal first and then reports a freshly read status.
 */
using LanteLin.Contracts;
using LanteLin.Core.Licensing;

namespace LanteLin.Core.Trial;

/// <summary>
/// The activation commands with the local trial folded into every status: an eligible installation
/// with no licence installed reports Trial while its days last, and TrialEnded after. An installed
/// licence, valid or not, always wins over the trial.
/// </summary>
public sealed class TrialAwareActivationHandler : ILicenseActivationCommandHandler, ITrialNoticeCommandHandler
{
    private readonly LicenseActivationService _activation;
    private readonly LocalTrialAuthority _trial;

    public TrialAwareActivationHandler(LicenseActivationService activation, LocalTrialAuthority trial)
    {
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _trial = trial ?? throw new ArgumentNullException(nameof(trial));
    }

    /// <summary>The activation status with the trial fields set.</summary>
    public ActivationStatusDto WithTrial(ActivationStatusDto status)
    {
        // The trial applies only when no licence is installed and the licence state was read.
        if (status.Status != LicenseStatus.Inactive || status.ObservationState == LicenseObservationState.Unavailable)
            return status;
        // Evaluate reports an unreadable state file as an ended trial. A state that could not be
        // saved counts as neither active nor ended.
        var trial = _trial.Evaluate();
        // Days remaining are 30 minus the whole days elapsed. For example, a trial started 10.5
        // days ago floors to 10 days, leaving 20, so the summary reads "Trial: 20 day(s)
        // remaining."
        if (trial.Active)
            return status with
            {
                Status = LicenseStatus.Trial,
                State = "Trial",
                Summary = $"Trial: {trial.DaysRemaining} day(s) remaining.",
                TrialNoticePending = trial.NoticePending,
                TrialDaysRemaining = trial.DaysRemaining,
            };
        // An ended trial keeps Status as Inactive and only flags TrialEnded and prefixes the
        // summary. In any other case the status comes back unchanged.
        return trial.Ended ? status with { TrialEnded = true, Summary = "The trial has ended. " + status.Summary } : status;
    }

    public Task<GetActivationStatusResponse> GetStatusAsync(GetActivationStatusRequest request, CancellationToken ct)
        => Task.FromResult(new GetActivationStatusResponse(WithTrial(_activation.CurrentStatus())));

    public Task<GenerateOfflineActivationRequestResponse> GenerateOfflineRequestAsync(GenerateOfflineActivationRequestRequest request, CancellationToken ct)
        => _activation.GenerateOfflineRequestAsync(request, ct);

    public async Task<ImportActivationCertificateResponse> ImportCertificateAsync(ImportActivationCertificateRequest request, CancellationToken ct)
    {
        var response = await _activation.ImportCertificateAsync(request, ct).ConfigureAwait(false);
        // After a licence is imported the status is no longer Inactive, so WithTrial leaves it
        // untouched. A null status stays null.
        return response with { Status = response.Status is null ? null : WithTrial(response.Status) };
    }

    public Task<GenerateDeactivationRequestResponse> GenerateDeactivationRequestAsync(GenerateDeactivationRequestRequest request, CancellationToken ct)
        => _activation.GenerateDeactivationRequestAsync(request, ct);

    public async Task<DeactivateResponse> DeactivateAsync(DeactivateRequest request, CancellationToken ct)
    {
        var response = await _activation.DeactivateAsync(request, ct).ConfigureAwait(false);
        // If deactivation leaves the status Inactive, the existing trial state is read again. The
        // trial therefore continues from its original start date and does not restart.
        return response with { Status = response.Status is null ? null : WithTrial(response.Status) };
    }

    public async Task<ActivateOnlineResponse> ActivateOnlineAsync(ActivateOnlineRequest request, CancellationToken ct)
    {
        var response = await _activation.ActivateOnlineAsync(request, ct).ConfigureAwait(false);
        return response with { Status = WithTrial(response.Status) };
    }

    public Task<AcknowledgeTrialNoticeResponse> AcknowledgeTrialNoticeAsync(AcknowledgeTrialNoticeRequest request, CancellationToken ct)
    {
        // This returns false when no trial is active: the product is not eligible, the trial has
        // ended, or its state is unreadable or unsaved.
        bool ok = _trial.AcknowledgeNotice();
        return Task.FromResult(new AcknowledgeTrialNoticeResponse(
            ok, ok ? null : "No trial is running.", WithTrial(_activation.CurrentStatus())));
    }
}
