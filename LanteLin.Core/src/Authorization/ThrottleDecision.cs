using System.Security.Cryptography;
using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

/// Decision for one password-verifying attempt. Never exposes bucket identity,
/// password material, token material, raw identity or whether a wrong-looking
/// secret would have matched.
public sealed record ThrottleDecision(bool Allowed, DateTimeOffset? RetryAfterUtc, int FailedAttempts);
