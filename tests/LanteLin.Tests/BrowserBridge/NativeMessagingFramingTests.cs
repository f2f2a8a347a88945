/*
 * Checks NativeMessagingFraming, a length-prefixed reader and writer. One case round-trips two
 * frames and the clean end after them; the others show that bad length prefixes and short bodies
 * raise InvalidDataException.
 */
using LanteLin.BrowserBridge;

namespace LanteLin.Tests.BrowserBridge;

public sealed class NativeMessagingFramingTests
{
    [Fact]
    public async Task Frames_round_trip_and_end_cleanly_at_a_boundary()
    {
        using var stream = new MemoryStream();
        await NativeMessagingFraming.WriteMessageAsync(stream, "{\"type\":\"checkUrl\",\"url\":\"https://example.org/\"}", CancellationToken.None);
        await NativeMessagingFraming.WriteMessageAsync(stream, "", CancellationToken.None);
        stream.Position = 0;

        Assert.Equal("{\"type\":\"checkUrl\",\"url\":\"https://example.org/\"}", await NativeMessagingFraming.ReadMessageAsync(stream, CancellationToken.None));
        // An empty message is a real frame and reads back as "", unlike the end of the stream,
        // which gives null.
        Assert.Equal("", await NativeMessagingFraming.ReadMessageAsync(stream, CancellationToken.None));
        Assert.Null(await NativeMessagingFraming.ReadMessageAsync(stream, CancellationToken.None));
    }

    [Theory]
    [InlineData(NativeMessagingFraming.MaxMessageBytes + 1, 0)] // oversized
    [InlineData(-1, 0)]                                          // negative length
    [InlineData(10, 3)]                                          // body shorter than declared
    public async Task Bad_frames_are_invalid_data(int declaredLength, int bodyBytes)
    {
        // The frame is the four bytes BitConverter gives for the declared length, followed by
        // bodyBytes zero bytes.
        var frame = BitConverter.GetBytes(declaredLength).Concat(new byte[bodyBytes]).ToArray();
        using var stream = new MemoryStream(frame);

        await Assert.ThrowsAsync<InvalidDataException>(() => NativeMessagingFraming.ReadMessageAsync(stream, CancellationToken.None));
    }
}
