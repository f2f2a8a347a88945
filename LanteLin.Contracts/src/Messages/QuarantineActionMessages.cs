namespace LanteLin.Contracts;

/// <summary>Outcome of a restore; the host adds the requested exclusions only when Result.Success.</summary>
public sealed record RestoreQuarantineResponse(QuarantineActionResult Result);

/// <summary>Delete a quarantined item for good.</summary>
public sealed record DeleteQuarantineRequest(string Id);

public sealed record DeleteQuarantineResponse(QuarantineActionResult Result);

/// <summary>Move a detected item into quarantine now.</summary>
public sealed record QuarantineNowRequest(string Id);

public sealed record QuarantineNowResponse(QuarantineActionResult Result);
