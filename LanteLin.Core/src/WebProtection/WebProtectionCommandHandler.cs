/*
 * Routes each shell request to one of three collaborators: the allowlist, the audit log or the
 * extension health tracker. Allowlist changes answer with the full list as it stands after the
 * change. History reads are capped at MaxHistory, and overrides are written to the audit log with
 * a timestamp from an injectable clock.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.WebProtection;

/// <summary>
/// IPC handlers for the native shell's Web Protection page: allowlist management,
/// the scan-history relay, and extension health. The core holds the policy and audit
/// log; the shell only relays.
/// </summary>
public sealed class WebProtectionCommandHandler : IWebProtectionCommandHandler
{
    /// <summary>
    /// Upper bound on the number of audit entries a single history request can return.
    /// </summary>
    public const int MaxHistory = 500;

    private readonly IUrlAllowlist _allowlist;
    private readonly IWebProtectionAudit _audit;
    private readonly ExtensionHealthTracker _health;
    private readonly Func<DateTimeOffset> _nowUtc;

    public WebProtectionCommandHandler(IUrlAllowlist allowlist, IWebProtectionAudit audit, ExtensionHealthTracker health, Func<DateTimeOffset>? nowUtc = null)
    {
        _allowlist = allowlist ?? throw new ArgumentNullException(nameof(allowlist));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        // A supplied clock sets override timestamps; otherwise the current UTC time is used.
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<GetWebAllowlistResponse> GetAllowlistAsync(GetWebAllowlistRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(new GetWebAllowlistResponse(new WebAllowlistDto(_allowlist.List())));
    }

    public Task<AddWebAllowlistResponse> AddAllowlistAsync(AddWebAllowlistRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Add returns the normalised domain, or null when it rejects the input; the error message
        // repeats the raw request text.
        string? normalized = _allowlist.Add(request.Domain);
        if (normalized is null)
        {
            return Task.FromResult(new AddWebAllowlistResponse(false, new WebAllowlistDto(_allowlist.List()), $"'{request.Domain}' is not a usable domain."));
        }
        return Task.FromResult(new AddWebAllowlistResponse(true, new WebAllowlistDto(_allowlist.List()), null));
    }

    public Task<RemoveWebAllowlistResponse> RemoveAllowlistAsync(RemoveWebAllowlistRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The result of Remove is passed through, and the list is read again after the call.
        bool removed = _allowlist.Remove(request.Domain);
        return Task.FromResult(new RemoveWebAllowlistResponse(removed, new WebAllowlistDto(_allowlist.List())));
    }

    public Task<GetWebProtectionHistoryResponse> GetHistoryAsync(GetWebProtectionHistoryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Clamped to the range 1 to 500, so a request of 0 or less reads one entry and a request
        // of 1000 reads 500.
        int max = Math.Clamp(request.Max, 1, MaxHistory);
        WebProtectionAuditItemDto[] items = _audit.Read(max)
            .Select(r => new WebProtectionAuditItemDto(r.TimestampUtc, r.Action, r.RiskLevel, r.Host, r.Detail))
            .ToArray();
        return Task.FromResult(new GetWebProtectionHistoryResponse(items));
    }

    public Task<RecordWebOverrideResponse> RecordOverrideAsync(RecordWebOverrideRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An override record keeps only the host, not the full URL.
        string host = HostOf(request.Url);
        // A blank risk level is stored as 'Unknown'; the response reports true whenever Append
        // returns.
        _audit.Append(new WebProtectionAuditRecord(_nowUtc(), "Overridden", string.IsNullOrWhiteSpace(request.RiskLevel) ? "Unknown" : request.RiskLevel, host, "User chose 'Proceed anyway' past the warning."));
        return Task.FromResult(new RecordWebOverrideResponse(true));
    }

    public Task<GetWebProtectionHealthResponse> GetHealthAsync(GetWebProtectionHealthRequest request, CancellationToken cancellationToken)
    {
        // The state is sent as its name, alongside the last contact time.
        return Task.FromResult(new GetWebProtectionHealthResponse(new WebProtectionHealthDto(_health.State.ToString(), _health.LastContactUtc)));
    }

    public Task<ExtensionHeartbeatResponse> HeartbeatAsync(ExtensionHeartbeatRequest request, CancellationToken cancellationToken)
    {
        // Each heartbeat is recorded as contact with the tracker; the request content is not read.
        _health.RecordContact();
        return Task.FromResult(new ExtensionHeartbeatResponse(true));
    }

    private static string HostOf(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return uri.Host;
        }
        return url.Trim();
    }
}
