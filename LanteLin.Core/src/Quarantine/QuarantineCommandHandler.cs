/*
 * Turns quarantine command requests into calls on an injected IQuarantineService and wraps each
 * result in the matching response record. The handler keeps no state besides the service
 * reference, so commands may arrive in any order. Every method passes the cancellation token
 * through and awaits with ConfigureAwait(false), so continuations do not resume on a captured
 * context.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Quarantine;

/// <summary>
/// <see cref="IQuarantineCommandHandler"/> adapter wrapping <see cref="IQuarantineService"/>.
/// Stateless — each call delegates with the request's <c>Id</c>.
/// </summary>
public sealed class QuarantineCommandHandler : IQuarantineCommandHandler
{
    private readonly IQuarantineService _service;

    public QuarantineCommandHandler(IQuarantineService service)
    {
        // A missing service fails here at construction instead of on the first command.
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public async Task<ListQuarantineResponse> ListAsync(
        ListQuarantineRequest request, CancellationToken cancellationToken)
    {
        // Nothing from the request is used; the whole listing comes from the service.
        var items = await _service.ListAsync(cancellationToken).ConfigureAwait(false);
        return new ListQuarantineResponse(items);
    }

    public async Task<GetQuarantineItemResponse> GetAsync(
        GetQuarantineItemRequest request, CancellationToken cancellationToken)
    {
        // Checking first means a null request raises ArgumentNullException rather than a
        // NullReferenceException when Id is read.
        ArgumentNullException.ThrowIfNull(request);
        var item = await _service
            .GetAsync(request.Id, cancellationToken)
            .ConfigureAwait(false);
        return new GetQuarantineItemResponse(item);
    }

    public async Task<RestoreQuarantineResponse> RestoreAsync(
        RestoreQuarantineRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Overwrite and AlternatePath are forwarded unchanged, and the service alone interprets
        // them.
        var restored = await _service
            .RestoreAsync(request.Id, request.Overwrite, request.AlternatePath, cancellationToken)
            .ConfigureAwait(false);
        return new RestoreQuarantineResponse(restored);
    }

    public async Task<DeleteQuarantineResponse> DeleteAsync(
        DeleteQuarantineRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var deleted = await _service
            .DeleteAsync(request.Id, cancellationToken)
            .ConfigureAwait(false);
        return new DeleteQuarantineResponse(deleted);
    }

    public async Task<QuarantineNowResponse> QuarantineNowAsync(
        QuarantineNowRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request's Id names the item to isolate; the service returns the outcome of the move.
        var result = await _service
            .QuarantineAsync(request.Id, cancellationToken)
            .ConfigureAwait(false);
        return new QuarantineNowResponse(result);
    }
}
