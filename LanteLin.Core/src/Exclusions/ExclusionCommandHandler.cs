/*
 * Handles list, add and remove requests against the exclusion repository. Add normalises the value
 * first, so bad input throws before anything is stored. If a rule of the same kind and value is
 * already stored, Add returns that rule instead of writing a second one. After a successful add or
 * remove the in-memory service is refreshed before the audit line is written, so the scanner
 * already sees the change if auditing then fails.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Exclusions;

/// <summary>
/// Lists, adds and removes exclusions: validates the value, changes the repository, refreshes the
/// scanner's <see cref="ExclusionService"/> and records the change in the audit file.
/// </summary>
public sealed class ExclusionCommandHandler : IExclusionCommandHandler
{
    private readonly IExclusionRepository _repository;
    private readonly ExclusionService _service;
    private readonly IExclusionAudit _audit;

    public ExclusionCommandHandler(IExclusionRepository repository, ExclusionService service, IExclusionAudit audit)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
    }

    /// <summary>
    /// Passes the repository list through unchanged; the request's contents are not read.
    /// </summary>
    public async Task<ListExclusionsResponse> ListAsync(ListExclusionsRequest request, CancellationToken cancellationToken) =>
        new(await _repository.ListAsync(cancellationToken).ConfigureAwait(false));

    public async Task<AddExclusionResponse> AddAsync(AddExclusionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Normalising before the duplicate check makes C:\Data\ and a stored c:\data compare
        // equal, because both reduce to the same full form and the match ignores case.
        var value = Normalize(request.Kind, request.Value);
        // Adding a rule that already exists returns the stored one instead of a duplicate.
        var existing = (await _repository.ListAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(r => r.Kind == request.Kind && string.Equals(r.Value, value, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return new AddExclusionResponse(existing);

        // Format "N" gives 32 hex digits without dashes; a null note is stored as empty text.
        var rule = new ExclusionRule(Guid.NewGuid().ToString("N"), request.Kind, value, request.Reason,
            request.Note ?? string.Empty, DateTimeOffset.UtcNow);
        await _repository.AddAsync(rule, cancellationToken).ConfigureAwait(false);
        await _service.RefreshAsync(cancellationToken).ConfigureAwait(false);
        await _audit.AppendAsync("add", rule, cancellationToken).ConfigureAwait(false);
        return new AddExclusionResponse(rule);
    }

    public async Task<RemoveExclusionResponse> RemoveAsync(RemoveExclusionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var rule = (await _repository.ListAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(r => string.Equals(r.Id, request.Id, StringComparison.Ordinal));
        // An unknown id, or a rule already gone when the repository removes it, gives false with
        // no refresh and no audit entry.
        if (rule is null || !await _repository.RemoveAsync(rule.Id, cancellationToken).ConfigureAwait(false))
            return new RemoveExclusionResponse(false);

        await _service.RefreshAsync(cancellationToken).ConfigureAwait(false);
        await _audit.AppendAsync("remove", rule, cancellationToken).ConfigureAwait(false);
        return new RemoveExclusionResponse(true);
    }

    /// <summary>A path rule must be absolute (stored in full form); a hash rule must be 64 hex digits (stored upper-case).</summary>
    private static string Normalize(ExclusionKind kind, string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            throw new ArgumentException("An exclusion needs a value.", nameof(value));
        if (kind == ExclusionKind.Hash)
        {
            // Uri.IsHexDigit accepts both letter cases, so lower-case input passes and is stored
            // upper-case.
            if (trimmed.Length != 64 || !trimmed.All(Uri.IsHexDigit))
                throw new ArgumentException("A hash exclusion must be a SHA-256 of 64 hex digits.", nameof(value));
            return trimmed.ToUpperInvariant();
        }

        // Relative input such as Data\x is rejected rather than resolved against the current
        // directory.
        if (!Path.IsPathFullyQualified(trimmed))
            throw new ArgumentException("A path exclusion must be an absolute path.", nameof(value));
        // GetFullPath collapses dot segments, so C:\A\..\B\ is stored as C:\B.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed));
    }
}
