using LanteLin.Contracts;
using LanteLin.Ipc.Client;

namespace LanteLin.Tests.IpcClient;

public sealed class NamedPipeScanControlClientTests
{
    [Fact]
    public async Task No_service_on_the_pipe_is_service_unavailable()
    {
        await using var client = new NamedPipeScanControlClient("LanteLin.Tests." + Guid.NewGuid().ToString("N"), connectTimeoutMs: 200);

        Assert.False(await client.TryConnectAsync(CancellationToken.None));
        var typed = await Assert.ThrowsAsync<ServiceUnavailableException>(() => client.GetServiceStatusAsync(CancellationToken.None));
        Assert.Equal("The LanteLin service is not running.", typed.Message);
        await Assert.ThrowsAsync<ServiceUnavailableException>(() => client.SendAsync(IpcCommand.SaveSettings, "{}", null, CancellationToken.None));
    }

    [Fact]
    public async Task Failed_response_carrying_an_authorization_requirement()
    {
        var requirement = new AuthorizationRequiredDto(true, default, "req-1", "Save settings", "Turns protection off");
        var noId = requirement with { RequirementId = null };
        await using var server = new ScriptedPipeServer(
            new IpcResponse(false, "Authorization required.", IpcJson.Serialize(requirement)),
            new IpcResponse(false, "Authorization required.", IpcJson.Serialize(noId)),
            new IpcResponse(false, "Authorization required.", IpcJson.Serialize(requirement)));
        await using var client = new NamedPipeScanControlClient(server.PipeName);

        // The protected channel returns the failure with the requirement, token attached as sent.
        var result = await client.SendAsync(IpcCommand.SaveSettings, "{}", "token-0", CancellationToken.None);
        Assert.False(result.Success);
        Assert.Equal("Authorization required.", result.Error);
        Assert.Equal("req-1", result.Required?.RequirementId);
        Assert.Equal("token-0", server.Received[0].AuthorizationTokenId);

        // A requirement without an id is an ordinary failure.
        var plain = await client.SendAsync(IpcCommand.RestoreQuarantine, "{}", null, CancellationToken.None);
        Assert.False(plain.Success);
        Assert.Null(plain.Required);

        // A typed call surfaces the same failure as IpcException with the service's text.
        var ex = await Assert.ThrowsAsync<IpcException>(() => client.GetSettingsAsync(CancellationToken.None));
        Assert.Equal("Authorization required.", ex.Message);
        Assert.Equal(IpcCommand.GetSettings, server.Received[2].Command);
    }
}
