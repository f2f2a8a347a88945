/*
 * Message records for requesting a ClamAV definitions update and reporting whether it started.
 */
namespace LanteLin.Contracts;

public sealed record UpdateClamAvDefinitionsRequest;

public sealed record UpdateClamAvDefinitionsResponse(bool Started, string Message);
