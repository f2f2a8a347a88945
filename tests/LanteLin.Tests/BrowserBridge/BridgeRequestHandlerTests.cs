/*
 * Exercises BridgeRequestHandler, which parses a raw JSON request string and answers with a
 * response record, either on its own or by calling the LanteLin service through a scan control
 * client. Most cases run against a stub client and check the local answers: validation errors,
 * acknowledgement and the not-running error. One case runs a real NamedPipeScanControlClient
 * against a ScriptedPipeServer that plays back fixed IPC replies in order and records the commands
 * it received.
 */
using LanteLin.BrowserBridge;
using LanteLin.Contracts;
using LanteLin.Ipc.Client;
using LanteLin.Tests.IpcClient;

namespace LanteLin.Tests.BrowserBridge;

public sealed class BridgeRequestHandlerTests
{
    /// <summary>
    /// Handler whose client the tests below treat as an unreachable service.
    /// </summary>
    private readonly BridgeRequestHandler _noService = new(new ScanControlClientStub());

    [Fact]
    public async Task CheckUrl_without_the_service_answers_not_running()
    {
        var response = await _noService.HandleAsync("{\"type\":\"checkUrl\",\"url\":\"https://example.org/\"}", CancellationToken.None);

        // Pins the exact wire form: camelCase names in this order, with every absent field written
        // as null rather than left out.
        Assert.Equal(
            "{\"ok\":false,\"url\":null,\"riskLevel\":null,\"recommendation\":null,\"reasons\":null," +
            "\"error\":\"The LanteLin service is not running, so the page could not be verified.\",\"recommendedAction\":null}",
            BridgeRequestHandler.Serialize(response));
    }

    [Fact]
    public async Task CheckUrl_sends_a_heartbeat_then_answers_with_the_service_assessment()
    {
        var assessment = new UrlAssessmentDto("http://paypal.com@192.0.2.7/signin", "Critical",
            [new UrlFindingDto("userinfo", "The address hides its real host.", 40)], "Do not open this page.", "Block");
        // The server answers in the order requests arrive, so the heartbeat reply is scripted
        // first.
        await using var server = new ScriptedPipeServer(
            new IpcResponse(true, PayloadJson: IpcJson.Serialize(new ExtensionHeartbeatResponse(true))),
            new IpcResponse(true, PayloadJson: IpcJson.Serialize(new CheckUrlResponse(assessment))));
        await using var client = new NamedPipeScanControlClient(server.PipeName);

        var response = await new BridgeRequestHandler(client).HandleAsync(
            "{\"type\":\"checkUrl\",\"url\":\"http://paypal.com@192.0.2.7/signin\"}", CancellationToken.None);

        // The heartbeat goes out before the URL check, as the recorded command order shows.
        Assert.Equal([IpcCommand.ExtensionHeartbeat, IpcCommand.CheckUrl], server.Received.Select(r => r.Command));
        Assert.True(response.Ok);
        Assert.Equal(("Critical", "Block"), (response.RiskLevel, response.RecommendedAction));
        // Reasons holds the message text of each finding, not its code or weight.
        Assert.Equal(["The address hides its real host."], response.Reasons!);
    }

    [Fact]
    public async Task RecordOverride_is_acknowledged_even_when_recording_fails()
    {
        // Both the "Type" key and its value are matched without regard to case.
        var response = await _noService.HandleAsync("{\"Type\":\"RECORDOVERRIDE\",\"url\":\"https://example.org/\"}", CancellationToken.None);

        Assert.True(response.Ok);
        Assert.Null(response.Error);
    }

    [Theory]
    [InlineData("", "Malformed request.")]
    [InlineData("{not json", "Malformed request.")]
    [InlineData("null", "Unsupported request type.")]
    [InlineData("{\"type\":\"openTab\",\"url\":\"https://example.org/\"}", "Unsupported request type.")]
    [InlineData("{\"type\":\"checkUrl\",\"url\":\" \"}", "Missing url.")]
    [InlineData("{\"type\":\"recordOverride\"}", "Missing url.")]
    public async Task Invalid_requests_are_answered_with_an_error(string raw, string error)
    {
        var response = await _noService.HandleAsync(raw, CancellationToken.None);

        Assert.False(response.Ok);
        Assert.Equal(error, response.Error);
    }
}
