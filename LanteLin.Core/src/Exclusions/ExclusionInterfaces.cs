using LanteLin.Contracts;

namespace LanteLin.Core.Exclusions;

/// <summary>The scanner's view of the user exclusions.</summary>
public interface IExclusionService
{
    /// <summary>True when the path is an excluded file or lies under an excluded folder.</summary>
    bool IsExcludedPath(string path);

    /// <summary>True when any hash rule exists, so the caller only hashes files when it matters.</summary>
    bool HasHashRules { get; }

    /// <summary>True when the SHA-256 (hex, any case) is excluded.</summary>
    bool IsExcludedHash(string sha256);

    /// <summary>Reloads the rules from the repository.</summary>
    Task RefreshAsync(CancellationToken cancellationToken);
}

/// <summary>The canonical exclusion store.</summary>
public interface IExclusionRepository
{
    Task<IReadOnlyList<ExclusionRule>> ListAsync(CancellationToken cancellationToken);
    Task AddAsync(ExclusionRule rule, CancellationToken cancellationToken);

    /// <summary>False when no rule has that id.</summary>
    Task<bool> RemoveAsync(string id, CancellationToken cancellationToken);
}

/// <summary>Append-only record of exclusion changes.</summary>
public interface IExclusionAudit
{
    Task AppendAsync(string action, ExclusionRule rule, CancellationToken cancellationToken);
}

/// <summary>Exclusion commands of the control pipe.</summary>
public interface IExclusionCommandHandler
{
    Task<ListExclusionsResponse> ListAsync(ListExclusionsRequest request, CancellationToken cancellationToken);
    Task<AddExclusionResponse> AddAsync(AddExclusionRequest request, CancellationToken cancellationToken);
    Task<RemoveExclusionResponse> RemoveAsync(RemoveExclusionRequest request, CancellationToken cancellationToken);
}
