namespace LanteLin.Core.Authorization;

/// <summary>
/// Caller identity extracted from a named-pipe connection on the service side.
///
/// Used for:
///   • Caller identity display ("Authorizing: &lt;user&gt; on &lt;machine&gt;")
///   • Audit log entries (who requested which operation)
///   • Per-incident ownership binding when a caller must confirm a specific incident
/// </summary>
public sealed record AuthenticatedCallerContext(
    string UserSid,              // "S-1-5-21-..." — stable across rename and password change
    string UserName,             // "DOMAIN\\username" display purpose
    bool IsAuthenticated,        // false means guest or anonymous — never authorize
    bool IsLocal,                // true for Named Pipes (same machine); false for remote
    bool IsElevatedAdministrator, // true when member of built-in Administrators + elevated
    int ClientProcessId,         // OS-reported PID; audit only
    string ConnectionId,         // GUID per connection; incident owners may bind to it
    DateTimeOffset EstablishedUtc)
{
    // Convenience accessors

    /// <summary>The identity key used for local-user binding: SID is authoritative.</summary>
    public string SidBinding => UserSid;

    /// <summary>Compound binding: SID + connection ID, for incident owners.</summary>
    public string SidAndConnectionBinding => $"{UserSid}|{ConnectionId}";

    /// <summary>True when the caller is an authenticated local user.</summary>
    public bool IsTrustedLocalCaller =>
        IsAuthenticated && IsLocal && !string.IsNullOrEmpty(UserSid);
}
