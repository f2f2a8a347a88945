namespace LanteLin.Contracts;

/// <summary>
/// Wire framing for the control pipe and the native hosts (the same framing as the browser native-messaging protocol): every message — in either direction — is a native-byte-order
/// Int32 byte length followed by exactly that many bytes of UTF-8 JSON. This is pure byte-array framing (no sockets,
/// no pipes).
/// </summary>
public static class IpcFraming
{
    /// <summary>Hard cap on a single frame body (64 MiB: reports and support bundles travel in one frame).</summary>
    public const int MaxMessageBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Reads one message from <paramref name="input"/>.
    /// Returns the decoded UTF-8 JSON payload, or <c>null</c> when the stream is cleanly closed at a frame boundary
    /// (EOF before any length byte). Throws <see cref="InvalidDataException"/> when the length prefix is invalid or
    /// exceeds <see cref="MaxMessageBytes"/>, or when the stream ends mid-frame.
    /// </summary>
    public static async Task<string?> ReadMessageAsync(Stream input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Read the 4-byte length prefix.
        var lengthBuffer = new byte[4];
        var read = await ReadExactlyOrEofAsync(input, lengthBuffer, cancellationToken).ConfigureAwait(false);
        if (!read)
        {
            return null; // clean close before any message
        }

        // The prefix is read in the machine's own byte order, matching the protocol; on a
        // little-endian host the bytes 10 00 00 00 give a length of 16.
        var length = BitConverter.ToInt32(lengthBuffer, 0);
        // A negative length can only come from a corrupt prefix, and the cap stops a bogus prefix
        // from allocating up to 2 GiB.
        if (length < 0 || length > MaxMessageBytes)
        {
            throw new InvalidDataException(
                $"IPC frame length {length} is invalid or exceeds the {MaxMessageBytes}-byte cap.");
        }

        // A zero-length frame is a valid, complete message; it returns an empty string, unlike
        // EOF, which returns null.
        if (length == 0)
        {
            return string.Empty;
        }

        var payload = new byte[length];
        // Running out of data here is never a clean close, because the prefix promised more bytes;
        // both the false return and the helper's own throw report it as a malformed frame.
        var payloadRead = await ReadExactlyOrEofAsync(input, payload, cancellationToken).ConfigureAwait(false);
        if (!payloadRead)
        {
            throw new InvalidDataException("IPC frame truncated before the declared length.");
        }

        return System.Text.Encoding.UTF8.GetString(payload);
    }

    /// <summary>Writes <paramref name="json"/> as one message (4-byte length + UTF-8 body) and flushes.</summary>
    public static async Task WriteMessageAsync(Stream output, string json, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(json);

        var payload = System.Text.Encoding.UTF8.GetBytes(json);
        // GetBytes also uses native byte order, so writes mirror reads; outgoing frames are not
        // checked against MaxMessageBytes.
        var lengthBuffer = BitConverter.GetBytes(payload.Length);

        await output.WriteAsync(lengthBuffer.AsMemory(0, 4), cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(payload.AsMemory(0, payload.Length), cancellationToken).ConfigureAwait(false);
        // Flushing after every message matters, since the reader waits for the full frame and a
        // buffered reply would stall it.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fills <paramref name="buffer"/> completely from <paramref name="input"/>.
    /// Returns <c>false</c> if the stream is at EOF before the first byte is read; throws
    /// <see cref="InvalidDataException"/> if EOF arrives partway through the buffer.
    /// </summary>
    private static async Task<bool> ReadExactlyOrEofAsync(Stream input, byte[] buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            // ReadAsync may return fewer bytes than asked for, so the loop keeps going until the
            // buffer is full.
            var n = await input.ReadAsync(buffer.AsMemory(total, buffer.Length - total), cancellationToken).ConfigureAwait(false);
            if (n == 0)
            {
                // Only EOF before any byte of this buffer counts as clean; for example, 2 of 4
                // prefix bytes followed by EOF is a truncated frame.
                if (total == 0)
                {
                    return false; // clean EOF at frame boundary
                }

                throw new InvalidDataException("IPC stream ended mid-frame.");
            }

            total += n;
        }

        return true;
    }
}
