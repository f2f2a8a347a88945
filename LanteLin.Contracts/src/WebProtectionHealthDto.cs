/*
 * Pairs a free-form State string with a last-contact time that may be null.
 */
using System;

namespace LanteLin.Contracts
{
    public sealed record WebProtectionHealthDto(string State, DateTimeOffset? LastContactUtc);
}
