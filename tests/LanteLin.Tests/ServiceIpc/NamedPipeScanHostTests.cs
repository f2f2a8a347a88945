/*
 * Runs a real pipe host with a scan handler on the fake engine, an exclusion handler and an
 * authorization enforcement gate, all persisting to one scratch folder. xUnit makes a new instance
 * for each test, so every test gets a fresh host on its own pipe name, started in InitializeAsync
 * and stopped in DisposeAsync. The tests drive it through the pipe client and also through a raw
 * framed stream. The gate and the authorization command handler share the verifier, store, token
 * issuer, audit and requirement store, so a requirement the gate raises can be granted through the
 * handler, and the gate then accepts the token it issued.
 */
using System.IO.Pipes;
using LanteLin.Contracts;
using LanteLin.Core.Authorization;
using LanteLin.Core.Exclusions;
using LanteLin.Core.Scanning;
using LanteLin.Engines.Fake;
using LanteLin.Ipc.Client;
using LanteLin.Service.Ipc;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.ServiceIpc;

public sealed class NamedPipeScanHostTests : IAsyncLifetime
{
    /// <summary>
    /// The settings password the protected-change test sets and then supplies.
    /// </summary>
    private const string Password = "correct horse battery";
    /// <summary>
    /// One fixed caller used both to grant requirements and, through the wrapping gate, for every
    /// pipe request.
    /// </summary>
    private static readonly AuthenticatedCallerContext Caller =
        new("S-1-5-21-1000", "HOST\\user", true, true, false, 1, "conn-1", DateTimeOffset.UtcNow);

    private readonly ScratchFolder _dir = new();
    /// <summary>
    /// A GUID suffix keeps concurrent hosts from claiming the same pipe name.
    /// </summary>
    private readonly string _pipeName = "LanteLin.Tests." + Guid.NewGuid().ToString("N");
    private AuthorizationVerifier _verifier = null!;
    private AuthorizationCommandHandler _authorization = null!;
    private NamedPipeScanHost _host = null!;

    public async Task InitializeAsync()
    {
        // The service and the command handler each get their own repository instance, but both
        // point at the same excl.json.
        var exclusions = new ExclusionService(new JsonExclusionRepository(Path.Combine(_dir.Path, "excl.json")));
        var exclusionHandler = new ExclusionCommandHandler(new JsonExclusionRepository(Path.Combine(_dir.Path, "excl.json")),
            exclusions, new FileExclusionAudit(Path.Combine(_dir.Path, "excl-audit.jsonl")));
        var orchestrator = new ScanOrchestrator(new FileSystemScanTargetProvider(FileSystemScanOptions.Default, exclusions),
            new ScanEngineRegistry(new FakeScanEngine()), options: new ScanOrchestratorOptions(TimeSpan.Zero, TimeSpan.FromMinutes(1)),
            exclusions: exclusions);

        var store = new JsonAuthorizationStore(Path.Combine(_dir.Path, "authorization.json"));
        var audit = new JsonlAuthorizationAudit(Path.Combine(_dir.Path, "authorization-audit.jsonl"));
        var tokens = new AuthorizationTokenIssuer();
        var requirements = new AuthorizationRequirementStore();
        // Kept in a field so a test can set the password after the host has started.
        _verifier = new AuthorizationVerifier(store);
        _authorization = new AuthorizationCommandHandler(ProtectedOperationCatalogue.Instance, _verifier, store, tokens,
            new AuthorizationThrottle(), audit, "svc-1", null, requirements);
        // Reuses the same store, tokens, audit, requirements and service id as the command
        // handler; with separate instances a granted token would not be found here.
        var gate = new AuthorizationEnforcementGate(new ProtectedOperationResolver(new DelegatingProtectedStateSnapshotProvider()),
            _verifier, store, tokens, audit, "svc-1", null, requirements, ProtectedOperationCatalogue.Instance);

        // No license handler is passed, which is why the license call later answers "not
        // available".
        _host = new NamedPipeScanHost(new ScanCommandHandler(orchestrator), pipeName: _pipeName,
            exclusionHandler: exclusionHandler, enforcementGate: new LocalCallerGate(gate));
        await _host.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // The host is stopped before the scratch folder that holds its files is deleted.
        await _host.StopAsync(CancellationToken.None);
        _dir.Dispose();
    }

    [Fact]
    public async Task Serves_a_scan_answers_unavailable_without_a_handler_and_refuses_malformed_input()
    {
        // The "threat" in the name is what the fake engine flags, giving one threat.
        _dir.File("target/sample_threat.bin", "x");
        await using var client = new NamedPipeScanControlClient(_pipeName);

        var started = await client.StartScanAsync(
            new StartScanRequest(new ScanRequest(ScanType.Custom, Path.Combine(_dir.Path, "target"))), CancellationToken.None);
        ScanStatus status;
        do
        {
            await Task.Delay(50);
            status = (await client.GetScanStatusAsync(new GetScanStatusRequest(started.JobId), CancellationToken.None)).Status;
        } while (status.State is ScanState.Running or ScanState.Queued);
        Assert.Equal(ScanState.Completed, status.State);
        Assert.Equal(1, status.ThreatsFound);

        // A command the host has no handler for comes back as an IpcException, not a hang or a
        // closed pipe.
        var missing = await Assert.ThrowsAsync<IpcException>(() => client.GetLicenseInfoAsync(CancellationToken.None));
        Assert.Contains("not available", missing.Message);

        // A frame that is not an IpcRequest is answered, and the connection stays usable.
        await using var raw = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits up to 2 s for the pipe to accept the raw connection.
        await raw.ConnectAsync(2_000);
        // A length-framed message whose body is not valid JSON.
        await IpcFraming.WriteMessageAsync(raw, "{not json", CancellationToken.None);
        var malformed = IpcJson.Deserialize<IpcResponse>(await IpcFraming.ReadMessageAsync(raw, CancellationToken.None));
        // Record equality checks both the failure flag and the exact error text.
        Assert.Equal(new IpcResponse(false, "Malformed request."), malformed);
        // A valid request on the same connection proves the host kept it open after the malformed
        // frame.
        await IpcFraming.WriteMessageAsync(raw, IpcJson.Serialize(new IpcRequest(IpcCommand.ListExclusions, "{}")), CancellationToken.None);
        Assert.True(IpcJson.Deserialize<IpcResponse>(await IpcFraming.ReadMessageAsync(raw, CancellationToken.None)).Success);
    }

    [Fact]
    public async Task Protected_change_is_refused_while_a_password_is_set_and_applied_with_the_password()
    {
        // Setting the password makes adding an exclusion a protected change.
        _verifier.SetPassword(Password, null);
        await using var client = new NamedPipeScanControlClient(_pipeName);
        string payload = IpcJson.Serialize(new AddExclusionRequest(ExclusionKind.Path, Path.Combine(_dir.Path, "keep"), ExclusionReason.UserAccepted, ""));

        // Sent with no token (null), so the gate must refuse and name the requirement it needs.
        var refused = await client.SendAsync(IpcCommand.AddExclusion, payload, null, CancellationToken.None);
        Assert.False(refused.Success);
        Assert.Equal("This change needs the settings password.", refused.Error);
        // The refused change must not have been stored.
        Assert.Empty((await client.ListExclusionsAsync(CancellationToken.None)).Exclusions);

        // The requirement id is taken from the refusal and granted directly through the command
        // handler with the password, not over the pipe.
        var grant = await _authorization.AuthorizeRequirementAsync(
            new AuthorizeRequirementRequest(refused.Required!.RequirementId!, Password), Caller, CancellationToken.None);
        Assert.True(grant.Authorized);

        // The same payload is sent again with the granted token id, which the gate now accepts.
        var applied = await client.SendAsync(IpcCommand.AddExclusion, payload, grant.TokenId, CancellationToken.None);
        Assert.True(applied.Success, applied.Error);
        Assert.Single((await client.ListExclusionsAsync(CancellationToken.None)).Exclusions);
    }

    /// <summary>
    /// Off Windows the host captures no caller (null), and the gate refuses every protected change without one; this
    /// hands the gate the local caller the Windows pipe capture would give.
    /// </summary>
    private sealed class LocalCallerGate(IAuthorizationEnforcementGate inner) : IAuthorizationEnforcementGate
    {
        /// <summary>
        /// Whatever caller the host passed, including null, is replaced by the fixed local caller.
        /// </summary>
        public Task<GateDecision> EvaluateAsync(IpcRequest request, AuthenticatedCallerContext? caller, CancellationToken ct) =>
            inner.EvaluateAsync(request, Caller, ct);

        /// <summary>
        /// Reconfirmation takes no caller, so it passes through unchanged.
        /// </summary>
        public Task<bool> ReconfirmAsync(IpcRequest request, ProtectedOperationId op, string targetHash, CancellationToken ct) =>
            inner.ReconfirmAsync(request, op, targetHash, ct);

        /// <summary>
        /// The recorded execution carries the same fixed caller as the evaluation did.
        /// </summary>
        public Task RecordExecutionAsync(string correlationId, ProtectedOperationId op, bool success, AuthenticatedCallerContext? caller, CancellationToken ct) =>
            inner.RecordExecutionAsync(correlationId, op, success, Caller, ct);
    }
}
