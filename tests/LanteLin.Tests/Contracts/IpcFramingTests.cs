/*
 * Covers IpcFraming, the length-prefixed framing of service IPC, and the JSON envelope carried in
 * it. The cases are a round trip with a clean end, the rejection of broken frames, and a typed
 * payload nested as a string inside IpcRequest.
 */
using System.Text;
using LanteLin.Contracts;

namespace LanteLin.Tests.Contracts;

public class IpcFramingTests
{
    [Fact]
    public async Task Message_written_reads_back_then_clean_end_gives_null()
    {
        using var stream = new MemoryStream();
        // "ü" is two bytes in UTF-8, so the round trip holds only when writing and reading count
        // the length in the same bytes.
        await IpcFraming.WriteMessageAsync(stream, "{\"a\":\"ü\"}", CancellationToken.None);
        stream.Position = 0;

        Assert.Equal("{\"a\":\"ü\"}", await IpcFraming.ReadMessageAsync(stream, CancellationToken.None));
        Assert.Null(await IpcFraming.ReadMessageAsync(stream, CancellationToken.None));
    }

    [Theory]
    [InlineData(-1, 0)]                                // negative length
    [InlineData(IpcFraming.MaxMessageBytes + 1, 0)]    // over the cap
    [InlineData(10, 3)]                                // promises 10 bytes, ends after 3
    public async Task Bad_frame_is_invalid_data(int length, int bodyBytes)
    {
        var bytes = BitConverter.GetBytes(length).Concat(Encoding.UTF8.GetBytes(new string('x', bodyBytes))).ToArray();
        using var stream = new MemoryStream(bytes);

        await Assert.ThrowsAsync<InvalidDataException>(() => IpcFraming.ReadMessageAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task Truncated_length_prefix_is_invalid_data()
    {
        // Two bytes of a four-byte prefix. Unlike a stream with no bytes at all, this is a broken
        // frame rather than a clean end.
        using var stream = new MemoryStream(new byte[] { 1, 0 });

        await Assert.ThrowsAsync<InvalidDataException>(() => IpcFraming.ReadMessageAsync(stream, CancellationToken.None));
    }

    [Fact]
    public void Request_carries_typed_payload_through_IpcJson()
    {
        var typed = new RestoreQuarantineRequest("q-1", true, null, true, ExclusionScope.PathAndHash);
        var wire = IpcJson.Serialize(new IpcRequest(IpcCommand.RestoreQuarantine, IpcJson.Serialize(typed), "tok"));

        var request = IpcJson.Deserialize<IpcRequest>(wire)!;

        Assert.Equal(IpcCommand.RestoreQuarantine, request.Command);
        Assert.Equal("tok", request.AuthorizationTokenId);
        // Record equality compares the restored payload with the original field by field.
        Assert.Equal(typed, IpcJson.Deserialize<RestoreQuarantineRequest>(request.PayloadJson));
        // IpcJson writes compact JSON with no line breaks.
        Assert.DoesNotContain('\n', wire);
    }
}
