namespace LanteLin.Core.Authorization;

/// <summary>
/// Durable authorization audit. AppendAsync reports whether the event was recorded; a protected
/// change that cannot be recorded is not applied.
/// </summary>
public interface IAuthorizationAudit
{
    Task<bool> AppendAsync(AuthorizationAuditEvent auditEvent, CancellationToken cancellationToken);
}
