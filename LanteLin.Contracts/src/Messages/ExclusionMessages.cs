namespace LanteLin.Contracts;

/// <summary>GUI to Service: add one exclusion rule.</summary>
public sealed record AddExclusionRequest(ExclusionKind Kind, string Value, ExclusionReason Reason, string Note);

/// <summary>The rule as stored, with its id.</summary>
public sealed record AddExclusionResponse(ExclusionRule Exclusion);

/// <summary>GUI to Service: remove the exclusion rule with this id.</summary>
public sealed record RemoveExclusionRequest(string Id);

/// <summary>Removed is false when no rule had that id.</summary>
public sealed record RemoveExclusionResponse(bool Removed);
