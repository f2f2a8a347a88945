using System.Collections.Generic;

namespace LanteLin.Contracts;

// Service to GUI answer: one record per supervised driver. See GetDriverStatus.cs for the per-field semantics.
public sealed record GetDriverStatusResponse(IReadOnlyList<DriverStatusDto> Drivers);
