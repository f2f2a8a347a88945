/*
 * Runs the password-protection commands: status, configure, change, remove, administrative reset,
 * and authorization of a protected operation, either directly or by redeeming a stored
 * requirement. Each command except status first requires a trusted local caller, and admin reset
 * also requires elevation. Password checks go through the per-SID throttle before the verifier,
 * and every outcome is recorded through AuditAsync under one correlation id. Verifier changes run
 * through MutateAsync, which invalidates all tokens and rolls the stored bundle back if the
 * mandatory audit cannot be written. Tokens are issued, audited, and only then activated.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// <summary>
/// US-014/US-015: configure/change/remove and explicit authorization against the
/// protected-operation catalogue. The password is never audited (only the event type
/// and ProtectedOperationId).
/// </summary>
public sealed class AuthorizationCommandHandler : IAuthorizationCommandHandler
{
    /// <summary>
    /// Returned for a missing caller, throttling, a wrong password, an unconfigured verifier in
    /// change/remove, and failed token audits, so these responses carry the same text.
    /// </summary>
    private const string GenericFailure = "Authorization failed.";
    /// <summary>
    /// Returned by ConfigureAsync for a failed probe or a failed commit, and by ChangeAsync and
    /// RemoveAsync only for a failed probe.
    /// </summary>
    private const string StorageFailure = "Password protection could not be saved: its storage is not writable. Check that the LanteLin service is running and that %ProgramData%\\LanteLin is accessible.";

    // Attaches the live probe error so the message diagnoses itself when it is reported.
    private static string StorageUnavailableMessage(string probeError)
        => "Password protection is unavailable: its storage cannot be written, so protected changes stay blocked. " +
           "This usually means an older LanteLin is still installed — uninstall " +
           "every previous version, then reinstall and open LanteLin from the new shortcut." +
           (string.IsNullOrWhiteSpace(probeError) ? string.Empty : $" Reason: {probeError}");

    private readonly IProtectedOperationCatalogue _catalogue;
    private readonly IAuthorizationVerifier _verifier;
    private readonly IAuthorizationStore _store;
    private readonly IAuthorizationTokenIssuer _tokens;
    private readonly IAuthorizationThrottle _throttle;
    private readonly IAuthorizationAudit _audit;
    /// <summary>
    /// Stamped on every audit event and compared ordinally with a requirement's ServiceInstanceId,
    /// so a requirement recorded under another instance id is rejected as stale.
    /// </summary>
    private readonly string _serviceInstanceId;
    /// <summary>
    /// Read once per audit event to timestamp it; nothing else in this class uses the clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc;
    /// <summary>
    /// Optional; when null, AuthorizeRequirementAsync always returns GenericFailure after the
    /// caller check.
    /// </summary>
    private readonly IAuthorizationRequirementStore? _requirements;

    public AuthorizationCommandHandler(
        IProtectedOperationCatalogue catalogue,
        IAuthorizationVerifier verifier,
        IAuthorizationStore store,
        IAuthorizationTokenIssuer tokens,
        IAuthorizationThrottle throttle,
        IAuthorizationAudit audit,
        string serviceInstanceId,
        Func<DateTimeOffset>? nowUtc = null,
        IAuthorizationRequirementStore? requirements = null)
    {
        _catalogue = catalogue;
        _verifier = verifier;
        _store = store;
        _tokens = tokens;
        _throttle = throttle;
        _audit = audit;
        _serviceInstanceId = serviceInstanceId;
        // Lets a fixed clock be supplied; otherwise DateTimeOffset.UtcNow is read on each call.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
        _requirements = requirements;
    }

    /// <summary>
    /// Returns whether the append succeeded; only MutateAsync and the token-issue audits act on a
    /// false result, and the other calls ignore it. CredentialGeneration is read when the event is
    /// built, so events written after a commit carry whatever generation the verifier reports at
    /// that moment.
    /// </summary>
    private Task<bool> AuditAsync(
        string eventType, string outcome, string reason, ProtectedOperationId op,
        AuthenticatedCallerContext? caller, string correlationId, CancellationToken ct,
        string? target = null)
        => _audit.AppendAsync(AuthorizationAuditEvent.Create(
            eventType, outcome, reason, op, caller, _verifier.CredentialGeneration,
            _serviceInstanceId, correlationId, _nowUtc(), target), ct);

    /// <summary>
    /// Needs no trusted caller. A null caller is reported as not locked out through a synthetic
    /// allowed ThrottleDecision, and the store is probed once so that the health flag and its
    /// message agree.
    /// </summary>
    public async Task<GetAuthorizationStatusResponse> GetStatusAsync(AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        var info = _verifier.GetInfo();
        var throttle = caller is null ? new ThrottleDecision(true, null, 0) : _throttle.Check(caller.UserSid);
        var probeHealthy = _store.ProbeHealthy();
        // KdfCompatible defaults to true when the verifier has no info, such as when no password is
        // configured yet.
        var status = new AuthorizationStatusDto(
            Configured: _verifier.IsConfigured,
            KdfCompatible: info?.KdfCompatible ?? true,
            CredentialGeneration: _verifier.CredentialGeneration,
            CreatedUtc: info?.CreatedUtc,
            ChangedUtc: info?.ChangedUtc,
            LockedOut: !throttle.Allowed,
            RetryAfterUtc: throttle.RetryAfterUtc,
            StorageHealthy: probeHealthy,
            Message: probeHealthy
                ? (_verifier.IsConfigured ? "Password protection is on." : "Password protection is off.")
                : StorageUnavailableMessage(_store.LastProbeError));
        // The method has no real asynchronous work; this await only satisfies the async signature.
        await Task.CompletedTask;
        return new GetAuthorizationStatusResponse(status);
    }

    public async Task<ConfigureAuthorizationPasswordResponse> ConfigureAsync(
        ConfigureAuthorizationPasswordRequest req, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        // A fresh 32-hex-digit id without hyphens ties all events of this call together.
        var corr = Guid.NewGuid().ToString("N");
        if (caller is null || !caller.IsTrustedLocalCaller)
        {
            await AuditAsync("CallerContextUnavailable", "Failure", "MissingCallerContext",
                ProtectedOperationId.ChangeAuthorizationPassword, caller, corr, ct);
            return new(false, GenericFailure);
        }

        // Rejected before any mutation when the store is unusable, so a failure here
        // surfaces as an actionable "couldn't save" instead of a silent success.
        if (!_store.ProbeHealthy())
            return new(false, StorageFailure);

        // There is no audit here; a password can be configured only from the unconfigured state,
        // and ChangeAsync handles replacement.
        if (_verifier.IsConfigured)
            return new(false, "Password protection is already configured.");

        // Policy is checked after the state checks, and its reason text is returned to the caller
        // verbatim.
        if (!AuthorizationPasswordPolicy.IsAcceptable(req.NewPassword, out var policyReason))
            return new(false, policyReason);

        // SetPassword gets a null current password because none exists yet.
        var ok = await MutateAsync(ProtectedOperationId.ChangeAuthorizationPassword, "PasswordConfigured",
            caller, corr, ct, () => _verifier.SetPassword(req.NewPassword, null));
        // A failed commit or a rolled-back audit is both reported as a storage problem here, while
        // ChangeAsync and RemoveAsync return GenericFailure for the same case.
        return ok ? new(true, "Password protection is on.") : new(false, StorageFailure);
    }

    public async Task<ChangeAuthorizationPasswordResponse> ChangeAsync(
        ChangeAuthorizationPasswordRequest req, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        var corr = Guid.NewGuid().ToString("N");
        if (caller is null || !caller.IsTrustedLocalCaller)
        {
            await AuditAsync("CallerContextUnavailable", "Failure", "MissingCallerContext",
                ProtectedOperationId.ChangeAuthorizationPassword, caller, corr, ct);
            return new(false, GenericFailure);
        }

        if (!_store.ProbeHealthy())
            return new(false, StorageFailure);

        // Returns without auditing or touching the throttle.
        if (!_verifier.IsConfigured)
            return new(false, GenericFailure);

        // The current password is verified before the new one is policy-checked, so a wrong
        // current password counts against the throttle even when the new password would also be
        // rejected.
        if (!await VerifyCurrentAsync(req.CurrentPassword, ProtectedOperationId.ChangeAuthorizationPassword, caller, corr, ct))
            return new(false, GenericFailure);

        if (!AuthorizationPasswordPolicy.IsAcceptable(req.NewPassword, out var policyReason))
            return new(false, policyReason);

        var ok = await MutateAsync(ProtectedOperationId.ChangeAuthorizationPassword, "PasswordChanged",
            caller, corr, ct, () => _verifier.SetPassword(req.NewPassword, req.CurrentPassword));
        return ok ? new(true, "Password changed.") : new(false, GenericFailure);
    }

    public async Task<RemoveAuthorizationPasswordResponse> RemoveAsync(
        RemoveAuthorizationPasswordRequest req, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        var corr = Guid.NewGuid().ToString("N");
        if (caller is null || !caller.IsTrustedLocalCaller)
        {
            await AuditAsync("CallerContextUnavailable", "Failure", "MissingCallerContext",
                ProtectedOperationId.ChangeAuthorizationPassword, caller, corr, ct);
            return new(false, GenericFailure);
        }

        if (!_store.ProbeHealthy())
            return new(false, StorageFailure);

        if (!_verifier.IsConfigured)
            return new(false, GenericFailure);

        // Remove needs the current password, while AdminResetAsync removes the password on
        // elevation alone.
        if (!await VerifyCurrentAsync(req.CurrentPassword, ProtectedOperationId.ChangeAuthorizationPassword, caller, corr, ct))
            return new(false, GenericFailure);

        var ok = await MutateAsync(ProtectedOperationId.ChangeAuthorizationPassword, "PasswordRemoved",
            caller, corr, ct, () => _verifier.RemovePassword());
        return ok ? new(true, "Password protection removed.") : new(false, GenericFailure);
    }

    public async Task<AuthorizeOperationResponse> AuthorizeAsync(
        AuthorizeOperationRequest req, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        // A caller-supplied correlation id is reused so that these events join the caller's flow;
        // a null or empty one falls back to a new GUID.
        var corr = string.IsNullOrEmpty(req.CorrelationId) ? Guid.NewGuid().ToString("N") : req.CorrelationId;
        var op = req.Operation;

        if (caller is null || !caller.IsTrustedLocalCaller)
        {
            await AuditAsync("CallerContextUnavailable", "Failure", "MissingCallerContext", op, caller, corr, ct);
            return new(false, null, null, GenericFailure);
        }

        // Unspecified is rejected even if the catalogue were to list it, and this and the next
        // rejection are not audited.
        if (op == ProtectedOperationId.Unspecified || !_catalogue.IsProtected(op))
            return new(false, null, null, "Unknown or unprotected operation.");

        if (!_verifier.IsConfigured)
            return new(false, null, null, "Password protection is not configured.");

        // A locked-out caller is audited as ThrottleActivated and Verify is never called, so no
        // password attempt is consumed or recorded.
        if (!_throttle.Check(caller.UserSid).Allowed)
        {
            await AuditAsync("ThrottleActivated", "Failure", "Throttled", op, caller, corr, ct);
            return new(false, null, null, GenericFailure);
        }

        // Hashed before verification so that failed attempts are audited with the target hash too;
        // the raw target is never passed to the audit.
        var targetHash = AuthorizationTarget.Hash(req.Target);

        if (!_verifier.Verify(req.Password))
        {
            _throttle.RecordFailure(caller.UserSid);
            await AuditAsync("PasswordVerificationFailed", "Failure", "InvalidPassword", op, caller, corr, ct, targetHash);
            return new(false, null, null, GenericFailure);
        }

        _throttle.RecordSuccess(caller.UserSid);
        await AuditAsync("PasswordVerificationSucceeded", "Success", string.Empty, op, caller, corr, ct, targetHash);

        // The grant is bound to the operation, target hash, caller SID and connection binding,
        // credential generation and correlation id.
        var grant = _tokens.Issue(op, targetHash, caller.SidAndConnectionBinding, _verifier.CredentialGeneration, corr);
        // The audit must succeed before Activate; if the append fails, the issued token is
        // invalidated and never becomes usable.
        if (!await AuditAsync("AuthorizationTokenIssued", "Success", string.Empty, op, caller, corr, ct, targetHash))
        {
            _tokens.Invalidate(grant.TokenId);
            return new(false, null, null, GenericFailure);
        }

        _tokens.Activate(grant.TokenId);
        return new(true, grant.TokenId, grant.ExpiresUtc, "Authorized.");
    }

    public async Task<AuthorizeRequirementResponse> AuthorizeRequirementAsync(
        AuthorizeRequirementRequest req, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        var corr = Guid.NewGuid().ToString("N");
        if (caller is null || !caller.IsTrustedLocalCaller)
        {
            await AuditAsync("CallerContextUnavailable", "Failure", "MissingCallerContext",
                ProtectedOperationId.Unspecified, caller, corr, ct);
            return new(false, null, null, GenericFailure);
        }

        // No requirement store or no configured password -> there is nothing to
        // authorize against; surface the same generic failure.
        if (_requirements is null || !_verifier.IsConfigured)
            return new(false, null, null, GenericFailure);

        // Requirements are looked up only by id; every binding check happens below.
        var requirement = _requirements.Get(req.RequirementId);
        // Unknown/expired id, a foreign caller, a stale credential generation (e.g. a
        // password change after the requirement was issued), or a recreated service
        // all read as "start again — enter the password" rather than a hard failure.
        if (requirement is null
            || !string.Equals(requirement.CallerBinding, caller.SidAndConnectionBinding, StringComparison.OrdinalIgnoreCase)
            || requirement.CredentialGeneration != _verifier.CredentialGeneration
            || !string.Equals(requirement.ServiceInstanceId, _serviceInstanceId, StringComparison.Ordinal))
        {
            // The audited operation comes from the requirement when one was found, and is
            // Unspecified for an unknown id.
            await AuditAsync("ProtectedCommandRejected", "Failure", "RequirementStale",
                requirement?.Operation ?? ProtectedOperationId.Unspecified, caller, corr, ct);
            return new(false, null, null, "Authorization is no longer valid. Enter the password again to continue.");
        }

        var op = requirement.Operation;
        if (!_throttle.Check(caller.UserSid).Allowed)
        {
            await AuditAsync("ThrottleActivated", "Failure", "Throttled", op, caller, corr, ct);
            return new(false, null, null, GenericFailure);
        }

        // The target is fixed by the requirement, never taken from the caller.
        if (!_verifier.Verify(req.Password))
        {
            _throttle.RecordFailure(caller.UserSid);
            await AuditAsync("PasswordVerificationFailed", "Failure", "InvalidPassword", op, caller, corr, ct, requirement.TargetHash);
            return new(false, null, null, GenericFailure);
        }

        _throttle.RecordSuccess(caller.UserSid);
        await AuditAsync("PasswordVerificationSucceeded", "Success", string.Empty, op, caller, corr, ct, requirement.TargetHash);

        // Uses the requirement's TargetHash rather than anything in the request.
        var grant = _tokens.Issue(op, requirement.TargetHash, caller.SidAndConnectionBinding, _verifier.CredentialGeneration, corr);
        if (!await AuditAsync("AuthorizationTokenIssued", "Success", string.Empty, op, caller, corr, ct, requirement.TargetHash))
        {
            _tokens.Invalidate(grant.TokenId);
            return new(false, null, null, GenericFailure);
        }

        _tokens.Activate(grant.TokenId);
        // The requirement is removed only after activation, so a wrong password or a failed audit
        // leaves it in place for another attempt.
        _requirements.Remove(req.RequirementId);
        return new(true, grant.TokenId, grant.ExpiresUtc, "Authorized.");
    }

    public async Task<AdminResetAuthorizationResponse> AdminResetAsync(
        AdminResetAuthorizationRequest req, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        var corr = Guid.NewGuid().ToString("N");
        // This check is stricter than the others and returns its own message rather than
        // GenericFailure.
        if (caller is null || !caller.IsTrustedLocalCaller || !caller.IsElevatedAdministrator)
        {
            await AuditAsync("AdministrativeResetFailed", "Failure", "AdministrativeElevationRequired",
                ProtectedOperationId.AdministrativeResetAuthorization, caller, corr, ct);
            return new(false, "Administrator elevation is required to reset password protection.");
        }

        // An unwritable store cannot be reset, and reporting success would make the
        // user believe the lockout was cleared.
        if (!_store.ProbeHealthy())
        {
            await AuditAsync("AdministrativeResetFailed", "Failure", "StorageUnavailable",
                ProtectedOperationId.AdministrativeResetAuthorization, caller, corr, ct);
            return new(false, GenericFailure);
        }

        // No password is verified here, because elevation stands in for it. RemovePassword is
        // committed through MutateAsync, which also invalidates all tokens.
        var ok = await MutateAsync(ProtectedOperationId.AdministrativeResetAuthorization,
            "AdministrativeResetSucceeded", caller, corr, ct,
            () => _verifier.RemovePassword());
        // On failure the throttle state is kept, so existing lockouts remain.
        if (!ok)
            return new(false, GenericFailure);

        // Clearing throttle state lets callers retry right after the reset.
        _throttle.ResetAll();

        return new(true, "Password protection has been reset. You can configure a new password.");
    }

    /// <summary>
    /// Shared by ChangeAsync and RemoveAsync. It follows the same order as AuthorizeAsync (throttle
    /// check, verify, record, audit) but has no target hash.
    /// </summary>
    private async Task<bool> VerifyCurrentAsync(
        string? current, ProtectedOperationId op, AuthenticatedCallerContext caller, string corr, CancellationToken ct)
    {
        if (!_throttle.Check(caller.UserSid).Allowed)
        {
            await AuditAsync("ThrottleActivated", "Failure", "Throttled", op, caller, corr, ct);
            return false;
        }
        // A null current password is handed to Verify as is.
        if (!_verifier.Verify(current))
        {
            _throttle.RecordFailure(caller.UserSid);
            await AuditAsync("PasswordVerificationFailed", "Failure", "InvalidPassword", op, caller, corr, ct);
            return false;
        }
        _throttle.RecordSuccess(caller.UserSid);
        await AuditAsync("PasswordVerificationSucceeded", "Success", string.Empty, op, caller, corr, ct);
        return true;
    }

    /// <summary>
    /// Order: snapshot the stored bundle, commit, invalidate all tokens, then write the mandatory
    /// audit. Returns true only if both the commit and the audit succeed.
    /// </summary>
    private async Task<bool> MutateAsync(
        ProtectedOperationId op, string mandatoryEvent, AuthenticatedCallerContext caller,
        string corr, CancellationToken ct, Func<bool> commit)
    {
        var prior = _store.Load(); // for rollback of the verifier on audit failure
        // A failed commit returns before tokens are invalidated or anything is audited.
        if (!commit())
            return false;

        // Invalidate outstanding tokens after any verifier change.
        _tokens.InvalidateAll();

        // Tokens stay invalidated even if the bundle is rolled back below.
        if (await AuditAsync(mandatoryEvent, "Success", string.Empty, op, caller, corr, ct))
            return true;

        // Mandatory audit failed -> roll back the verifier so the secret bundle,
        // status and durable audit still agree (US-014/US-015 compensation).
        try
        {
            // A null snapshot means nothing was stored before. For example, a first ConfigureAsync
            // whose audit fails clears the new bundle, and the caller sees StorageFailure.
            if (prior is not null) _store.Save(prior);
            else _store.Clear();
        }
        catch
        {
            // Best effort; the caller still reports failure.
        }
        // Reached whether or not the rollback itself threw.
        return false;
    }
}
