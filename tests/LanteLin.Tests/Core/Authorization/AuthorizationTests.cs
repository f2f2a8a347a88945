/*
 * Covers password-based authorization: the command handler that sets, changes and removes the
 * password, the throttle on failed attempts, and the enforcement gate that decides which IPC
 * requests need a token. Verifier, handler and gate share one JSON store, token issuer, audit log
 * and requirement store. A password set through one is therefore seen by the others, and a
 * requirement raised by the gate can be authorized through the handler.
 */
using LanteLin.Contracts;
using LanteLin.Core.Authorization;

namespace LanteLin.Tests.Core.Authorization;

public sealed class AuthorizationTests : IDisposable
{
    private const string Password = "correct horse battery";
    /// <summary>
    /// The same authenticated caller is passed with every request.
    /// </summary>
    private static readonly AuthenticatedCallerContext Caller =
        new("S-1-5-21-1000", "HOST\\user", true, true, false, 1, "conn-1", DateTimeOffset.UtcNow);

    private readonly ScratchFolder _dir = new();
    private readonly AuthorizationVerifier _verifier;
    private readonly AuthorizationCommandHandler _handler;
    private readonly AuthorizationEnforcementGate _gate;

    public AuthorizationTests()
    {
        // The file-backed stores live in the scratch folder, so each test starts with no password.
        var store = new JsonAuthorizationStore(Path.Combine(_dir.Path, "authstate.json"));
        var audit = new JsonlAuthorizationAudit(Path.Combine(_dir.Path, "audit.jsonl"));
        var tokens = new AuthorizationTokenIssuer();
        var requirements = new AuthorizationRequirementStore();
        _verifier = new AuthorizationVerifier(store);
        _handler = new AuthorizationCommandHandler(ProtectedOperationCatalogue.Instance, _verifier, store, tokens,
            new AuthorizationThrottle(), audit, "svc-1", null, requirements);
        _gate = new AuthorizationEnforcementGate(
            new ProtectedOperationResolver(new DelegatingProtectedStateSnapshotProvider()),
            _verifier, store, tokens, audit, "svc-1", null, requirements, ProtectedOperationCatalogue.Instance);
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Password_is_set_verified_changed_and_removed()
    {
        Assert.True((await _handler.ConfigureAsync(new ConfigureAuthorizationPasswordRequest(Password), Caller, default)).Success);
        Assert.True(_verifier.Verify(Password));
        Assert.False(_verifier.Verify("wrong password"));

        // A change needs the current password. A wrong one leaves the password as it was, as the
        // following change with the original shows.
        Assert.False((await _handler.ChangeAsync(new ChangeAuthorizationPasswordRequest("wrong password", "another password"), Caller, default)).Success);
        Assert.True((await _handler.ChangeAsync(new ChangeAuthorizationPasswordRequest(Password, "another password"), Caller, default)).Success);
        Assert.True(_verifier.Verify("another password"));

        // Removal also needs the current password and leaves the verifier unconfigured.
        Assert.True((await _handler.RemoveAsync(new RemoveAuthorizationPasswordRequest("another password"), Caller, default)).Success);
        Assert.False(_verifier.IsConfigured);
    }

    [Fact]
    public void Throttle_blocks_after_five_failures_until_the_cooldown_passes()
    {
        var now = DateTimeOffset.UtcNow;
        // The clock delegate reads the captured now, so reassigning it advances the throttle's
        // time.
        var throttle = new AuthorizationThrottle(() => now);
        for (int i = 0; i < 4; i++) throttle.RecordFailure("S-1");
        // Four failures are still allowed; the fifth blocks.
        Assert.True(throttle.Check("S-1").Allowed);

        throttle.RecordFailure("S-1");
        var blocked = throttle.Check("S-1");
        Assert.False(blocked.Allowed);
        // The block lasts one minute from the fifth failure.
        Assert.Equal(now.AddMinutes(1), blocked.RetryAfterUtc);

        now = now.AddMinutes(1);
        // Exactly one minute later the caller is allowed again, so the end of the cooldown counts
        // as passed.
        Assert.True(throttle.Check("S-1").Allowed);
    }

    [Fact]
    public async Task Gate_passes_reads_refuses_unknown_commands_and_asks_for_the_password_on_protected_changes()
    {
        // The backslashes of a Windows path are doubled to keep the hand-built JSON valid.
        var addExclusion = new IpcRequest(IpcCommand.AddExclusion, "{\"Kind\":0,\"Value\":\"" + _dir.Path.Replace("\\", "\\\\") + "\"}");

        Assert.False((await _gate.EvaluateAsync(new IpcRequest(IpcCommand.GetSettings, null), Caller, default)).Rejected);
        // A value outside the command enum is refused as unknown, while the read above passes.
        var unknown = await _gate.EvaluateAsync(new IpcRequest((IpcCommand)int.MaxValue, null), Caller, default);
        Assert.Equal("UnknownCommand", unknown.ReasonCode);
        // No password configured: protected changes pass.
        Assert.False((await _gate.EvaluateAsync(addExclusion, Caller, default)).Rejected);

        // Set directly on the shared verifier, so the gate sees a password without any handler
        // call.
        _verifier.SetPassword(Password, null);
        var refused = await _gate.EvaluateAsync(addExclusion, Caller, default);
        Assert.True(refused.Rejected);
        Assert.Equal("NoToken", refused.ReasonCode);
        // ResetSettings, a request with no payload, is refused for lack of a token too.
        Assert.Equal("NoToken", (await _gate.EvaluateAsync(new IpcRequest(IpcCommand.ResetSettings, null), Caller, default)).ReasonCode);

        // Entering the password for the requirement gives a one-shot token the gate accepts.
        var grant = await _handler.AuthorizeRequirementAsync(
            new AuthorizeRequirementRequest(refused.Requirement!.RequirementId!, Password), Caller, default);
        Assert.True(grant.Authorized);
        // The grant's token is attached to an otherwise identical request.
        var passed = await _gate.EvaluateAsync(addExclusion with { AuthorizationTokenId = grant.TokenId }, Caller, default);
        Assert.True(passed.WasProtectedAuthorized);
        // A second use of the same token is rejected, because it is consumed on first use.
        Assert.True((await _gate.EvaluateAsync(addExclusion with { AuthorizationTokenId = grant.TokenId }, Caller, default)).Rejected);
    }
}
