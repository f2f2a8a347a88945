/*
 * Decides whether an IPC request may proceed: the command is classified first, and only protected
 * mutations go through a fixed chain of checks where the first failure returns a rejection. A
 * protected pass carries a correlation id, operation and target hash. A caller can later give
 * these to ReconfirmAsync to check that the payload still resolves to the same operation and
 * target, and to RecordExecutionAsync to log the outcome under the same correlation id. Most
 * rejections are appended to the audit store, each with its own fresh correlation id. When a
 * requirement store is wired, a protected attempt without a token also creates a short-lived
 * requirement whose id is returned with the rejection.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// The provider-/source-independent gate: classify FIRST, then the protected-mutation
/// ordering (config → catalogue/payload → storage → caller → token; first failure wins).
/// It receives only the already-authenticated <see cref="AuthenticatedCallerContext"/> and
/// the parsed request — never a provider pipe/user name, process image, session, or raw PID.
public sealed class AuthorizationEnforcementGate : IAuthorizationEnforcementGate
{
    /// <summary>
    /// Shared by the missing-caller and missing-token rejections, so the caller cannot tell those
    /// two cases apart from the message.
    /// </summary>
    private const string ProtectedMessage = "This change needs the settings password.";
    /// <summary>
    /// Used for every failed redemption, whatever the cause, so expired, unknown and mismatched
    /// tokens all look the same to the caller.
    /// </summary>
    private const string TokenInvalidMessage = "Authorization is invalid or has expired. Enter the password again to continue.";

    private readonly ProtectedOperationResolver _resolver;
    private readonly IAuthorizationVerifier _verifier;
    private readonly IAuthorizationStore _store;
    private readonly IAuthorizationTokenIssuer _tokens;
    private readonly IAuthorizationAudit _audit;
    /// <summary>
    /// Stamped into every audit event and every requirement created here.
    /// </summary>
    private readonly string _serviceInstanceId;
    /// <summary>
    /// Read only when an audit event is built, to timestamp it.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc;
    /// <summary>
    /// Optional: when null, a tokenless protected attempt is still rejected, but no requirement is
    /// created or returned.
    /// </summary>
    private readonly IAuthorizationRequirementStore? _requirements;
    /// <summary>
    /// Optional: only supplies the display title for a requirement, with a fixed fallback when
    /// absent.
    /// </summary>
    private readonly IProtectedOperationCatalogue? _catalogue;

    public AuthorizationEnforcementGate(
        ProtectedOperationResolver resolver,
        IAuthorizationVerifier verifier,
        IAuthorizationStore store,
        IAuthorizationTokenIssuer tokens,
        IAuthorizationAudit audit,
        string serviceInstanceId,
        Func<DateTimeOffset>? nowUtc = null,
        IAuthorizationRequirementStore? requirements = null,
        IProtectedOperationCatalogue? catalogue = null)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        // Unlike the five dependencies above, this value is not null-checked.
        _serviceInstanceId = serviceInstanceId;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
        _requirements = requirements;
        _catalogue = catalogue;
    }

    public async Task<GateDecision> EvaluateAsync(IpcRequest request, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null category means the command is not known to the classifier.
        var category = IpcCommandClassifier.Classify(request.Command);
        if (category is null)
        {
            // An empty reason code makes RejectAuditAsync record the detail "UnknownCommand" as
            // the reason; default is used because no operation is known yet.
            await RejectAuditAsync(string.Empty, default, caller, "UnknownCommand", ct).ConfigureAwait(false);
            return GateDecision.Reject("UnknownCommand", "This command is not recognized.");
        }

        switch (category.Value)
        {
            case GateCategory.PublicReadOnly:
            case GateCategory.OrdinaryMutation:
            case GateCategory.AuthorizationInfrastructure:
                // These categories pass with no audit event and no token check.
                return GateDecision.Pass;

            case GateCategory.UnsupportedOrReserved:
                // Rejected without writing an audit event.
                return GateDecision.Reject("Unsupported", "This command is not available.");

            case GateCategory.AdministrativeMaintenance:
                // Only these two administrative commands need elevation; every other
                // administrative maintenance command falls through to Pass below.
                if (request.Command is IpcCommand.AdminExportSupportBundle or IpcCommand.AdminCreateSelfTestReport)
                {
                    // Comparing with true treats a null caller the same as a non-elevated one.
                    if (caller?.IsElevatedAdministrator == true)
                    {
                        return GateDecision.Pass;
                    }
                    await RejectAuditAsync("AdministrativeElevationRequired", default, caller, "ElevationRequired", ct).ConfigureAwait(false);
                    return GateDecision.Reject("ElevationRequired", "This action requires an elevated administrator.");
                }
                // Unchanged failed-secret maintenance / recovery stay password-free.
                return GateDecision.Pass;

            case GateCategory.ProtectedMutation:
                return await EvaluateProtectedAsync(request, caller, ct).ConfigureAwait(false);

            default:
                // Reached only if the category holds a value not listed above; not audited.
                return GateDecision.Reject("Unclassified", "This command is not recognized.");
        }
    }

    /// <summary>
    /// Reaches PassProtected only after the token is redeemed and the success event is confirmed
    /// stored. The order decides which reason is reported: an unhealthy store is reported even to
    /// an untrusted caller, and a missing token is reported only after the caller proof passes.
    /// </summary>
    private async Task<GateDecision> EvaluateProtectedAsync(IpcRequest request, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        // 1. Configuration — when unconfigured the gate is a transparent no-op (no token,
        //    marker, setup, banner, reference or cache of any kind).
        if (!_verifier.IsConfigured)
        {
            // Returns plain Pass rather than PassProtected, so no correlation id is produced and
            // nothing is audited.
            return GateDecision.Pass;
        }

        // 2. Payload integrity / catalogue resolution.
        var resolved = await _resolver.ResolveAsync(request.Command, request.PayloadJson, ct).ConfigureAwait(false);
        // Logged with the default operation because resolution produced none.
        if (resolved.Kind == ProtectionResolutionKind.Malformed)
        {
            await RejectAuditAsync("MalformedPayload", default, caller, "Malformed", ct).ConfigureAwait(false);
            return GateDecision.Reject("Malformed", "The request could not be processed.");
        }
        if (resolved.Kind == ProtectionResolutionKind.NotProtected)
        {
            // A protected command whose payload resolves to no protected operation skips the
            // storage, caller and token checks entirely.
            return GateDecision.Pass;
        }

        // Recorded in every later audit event and bound into any requirement or token check below.
        var op = resolved.PrimaryOperation;
        // 3. Storage availability (a required transaction cannot proceed if unhealthy).
        if (!_store.ProbeHealthy())
        {
            await RejectAuditAsync("StorageUnavailable", op, caller, "StorageUnavailable", ct).ConfigureAwait(false);
            return GateDecision.Reject("ProtectionStorageUnavailable", "Password protection is temporarily unavailable.");
        }

        // 4. Caller proof — must be the complete, fresh, current-product-instance proof.
        if (caller is null || !caller.IsTrustedLocalCaller)
        {
            // A null caller is passed through to the audit event as is.
            await RejectAuditAsync("MissingCallerContext", op, caller, "MissingCallerContext", ct).ConfigureAwait(false);
            return GateDecision.Reject("MissingCallerContext", ProtectedMessage);
        }

        // 5. Token.
        var token = request.AuthorizationTokenId;
        // Null and empty tokens are both treated as no token.
        if (string.IsNullOrEmpty(token))
        {
            await RejectAuditAsync("NoToken", op, caller, "NoToken", ct).ConfigureAwait(false);
            // Expose the independent setup-verification requirement only when a
            // requirement store is wired.
            AuthorizationRequiredDto? requirement = null;
            if (_requirements is not null)
            {
                // Falls back to the fixed title when there is no catalogue, no entry for the
                // operation, or no display name.
                var title = _catalogue?.Get(op)?.DisplayName ?? "Change a protected security setting";
                // The requirement is bound to the operation, target hash, caller binding, current
                // credential generation and this service instance. The rejection above has already
                // been audited before it is created.
                var created = _requirements.Create(
                    op,
                    AuthorizationTarget.Hash(resolved.CanonicalTarget),
                    caller.SidAndConnectionBinding,
                    _verifier.CredentialGeneration,
                    _serviceInstanceId,
                    title);
                requirement = new AuthorizationRequiredDto(
                    true,
                    op,
                    created.RequirementId,
                    title,
                    "A password is required before this security-weakening change can be applied.");
            }
            // The requirement is null here when no requirement store is wired.
            return GateDecision.RejectWithRequirement("NoToken", ProtectedMessage, requirement);
        }

        // Uses the same hash function as the requirement above, so token and requirement are
        // scoped to the same target value.
        var targetHash = AuthorizationTarget.Hash(resolved.CanonicalTarget);
        // Redemption is checked against the operation, target hash, caller binding and current
        // credential generation; any null result is treated as invalid or expired.
        var redemption = _tokens.Redeem(token, op, targetHash, caller.SidAndConnectionBinding, _verifier.CredentialGeneration);
        if (redemption is null)
        {
            // Here the target hash is also recorded as the event's target summary.
            await RejectAuditAsync("UnknownToken", op, caller, "TokenInvalidOrExpired", ct, targetHash).ConfigureAwait(false);
            return GateDecision.Reject("TokenInvalidOrExpired", TokenInvalidMessage);
        }

        // Guarantee a correlation id on the token for the single successful-authorization event.
        var correlation = redemption.CorrelationId ?? Guid.NewGuid().ToString("N");

        // Record the per-operation authorization ONCE. If the durable record cannot
        // be confirmed the exact operation must NOT execute (fail closed). Use the audit-store
        // outcome, never a log line merely being created.
        if (!await _audit.AppendAsync(
                BuildWithCorrelation("ProtectedCommandAuthorized", "Success", string.Empty, op, caller, targetHash, correlation),
                ct).ConfigureAwait(false))
        {
            // This rejection is returned without an audit event of its own.
            return GateDecision.Reject("AuditUnavailable", "This change could not be recorded and was not applied. Try again.");
        }

        // These three values are what ReconfirmAsync and RecordExecutionAsync expect to receive
        // back.
        return GateDecision.PassProtected(correlation, op, targetHash);
    }

    /// <summary>
    /// Returns true for commands not classified as protected mutations and for payloads that now
    /// resolve as not protected. It returns false for a malformed payload or any other kind. For a
    /// protected payload, it returns true only if the operation matches and the recomputed target
    /// hash equals the given one by ordinal comparison, with a null targetHash compared as empty.
    /// </summary>
    public async Task<bool> ReconfirmAsync(IpcRequest request, ProtectedOperationId op, string targetHash, CancellationToken ct)
    {
        // Re-resolve from canonical input and confirm the same operation + identical target.
        if (IpcCommandClassifier.Classify(request.Command) != GateCategory.ProtectedMutation)
        {
            return true; // only meaningful for protected mutations
        }
        var resolved = await _resolver.ResolveAsync(request.Command, request.PayloadJson, ct).ConfigureAwait(false);
        return resolved.Kind switch
        {
            ProtectionResolutionKind.NotProtected => true,
            ProtectionResolutionKind.Protected => resolved.PrimaryOperation == op
                && string.Equals(AuthorizationTarget.Hash(resolved.CanonicalTarget), targetHash ?? string.Empty, StringComparison.Ordinal),
            _ => false,
        };
    }

    /// <summary>
    /// Logs the outcome with reason ExecutionFailed only on failure and no target summary, under
    /// the correlation id returned by PassProtected.
    /// </summary>
    public Task RecordExecutionAsync(string correlationId, ProtectedOperationId op, bool success, AuthenticatedCallerContext? caller, CancellationToken ct)
    {
        // Post-execution outcome ties to the SAME per-command CorrelationId.
        return _audit.AppendAsync(
            BuildWithCorrelation("ProtectedCommandExecuted", success ? "Success" : "Failure", success ? string.Empty : "ExecutionFailed", op, caller, null, correlationId),
            ct);
    }

    /// <summary>
    /// The detail is recorded only when reasonCode is empty; in practice that is the
    /// unknown-command path.
    /// </summary>
    private Task RejectAuditAsync(string reasonCode, ProtectedOperationId op, AuthenticatedCallerContext? caller, string detail, CancellationToken ct, string? targetSummary = null)
        => _audit.AppendAsync(
            Build("ProtectedCommandRejected", "Failure", string.IsNullOrEmpty(reasonCode) ? detail : reasonCode, op, caller, targetSummary),
            ct);

    /// <summary>
    /// Each event built here gets a new random correlation id, unrelated to any token.
    /// </summary>
    private AuthorizationAuditEvent Build(string eventType, string outcome, string reasonCode, ProtectedOperationId op, AuthenticatedCallerContext? caller, string? targetSummary)
        => BuildWithCorrelation(eventType, outcome, reasonCode, op, caller, targetSummary, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Every event carries the verifier's current credential generation, this service instance id
    /// and the injected clock's time.
    /// </summary>
    private AuthorizationAuditEvent BuildWithCorrelation(string eventType, string outcome, string reasonCode, ProtectedOperationId op, AuthenticatedCallerContext? caller, string? targetSummary, string correlationId)
        => AuthorizationAuditEvent.Create(eventType, outcome, reasonCode, op, caller, _verifier.CredentialGeneration, _serviceInstanceId, correlationId, _nowUtc(), targetSummary);
}
