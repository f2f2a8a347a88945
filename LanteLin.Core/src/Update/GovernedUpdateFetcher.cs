using System.Net.Http;

namespace LanteLin.Core.Update;

// Result discriminator. Every distinct transient failure maps to exactly one
// outcome so the caller can refuse deterministically and keep an active trusted
// release active; nothing falls through to implicit "install now".
public enum UpdateFetchOutcome
{
    /// <summary>
    /// Ok is the only outcome for which IsOk is true; every other member is a refusal the caller
    /// must handle.
    /// </summary>
    Ok,
    DisallowedHost, // URL is not HTTPS to an allow-listed host (no redirect follow)
    Network,        // bounded network/DNS/TLS failure
    TooLarge,       // maxBytes cap exceeded
    HttpError,      // non-success HTTP status
    Redirected,     // a redirect was returned and refused
    Canceled,       // cancellation token fired
    Truncated       // fewer bytes than the exact authorized size
}

/// <summary>
/// Bytes is set only by FetchBytesAsync on success; DownloadToAsync returns Ok with Bytes null
/// because the payload went to the caller's stream.
/// </summary>
public sealed record UpdateFetchResult(UpdateFetchOutcome Outcome, string Reason, byte[]? Bytes = null)
{
    public static UpdateFetchResult Fail(UpdateFetchOutcome o, string reason) => new(o, reason);
    public bool IsOk => Outcome == UpdateFetchOutcome.Ok;
}

// The single governed update transport: HTTPS-only, bounded response size,
// cancellation-coherent, redirects refused, and every request to a host outside
// the governed allow-list refused before any bytes are read. It moves BYTES only.
// It never trusts, stages, or installs anything; those are separate gates that
// run AFTER this returns.
public sealed class GovernedUpdateFetcher : IGovernedUpdateFetcher
{
    /// <summary>
    /// 64 KiB per read, so a cap overrun is detected at most one chunk after it happens and memory
    /// per read stays fixed.
    /// </summary>
    private const int ChunkSize = 64 * 1024;

    private readonly HttpClient _http;
    private readonly IReadOnlySet<string> _allowedHosts;

    // handler is the only injection point that may differ by platform; TLS is the
    // platform validation path (no bypass ever).
    public GovernedUpdateFetcher(HttpMessageHandler handler, IReadOnlySet<string> allowedHosts)
    {
        // disposeHandler false leaves the injected handler owned by the caller; disposing this
        // client never tears it down.
        _http = new HttpClient(handler ?? throw new ArgumentNullException(nameof(handler)), disposeHandler: false);
        _allowedHosts = allowedHosts ?? throw new ArgumentNullException(nameof(allowedHosts));
    }

    private UpdateFetchResult? RejectUrl(Uri url)
    {
        // Host comparison ignores case, so "UPDATES.vendor.example" passes the same as the
        // lower-case form; a different port on the same host also passes.
        if (url.Scheme != Uri.UriSchemeHttps ||
            !_allowedHosts.Contains(url.Host, StringComparer.OrdinalIgnoreCase))
        {
            return UpdateFetchResult.Fail(UpdateFetchOutcome.DisallowedHost,
                "URL must be HTTPS and on the governed host allow-list.");
        }
        return null;
    }

    public async Task<UpdateFetchResult> FetchBytesAsync(Uri url, long maxBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(url);
        var rejected = RejectUrl(url);
        if (rejected is not null) return rejected;

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the status and redirect checks
            // run before any body bytes are buffered.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            // Checked before IsSuccessStatusCode so a 3xx reports Redirected rather than a generic
            // HttpError.
            if (IsRedirect(resp))
                return UpdateFetchResult.Fail(UpdateFetchOutcome.Redirected, "Server returned a redirect; redirects are not followed.");
            if (!resp.IsSuccessStatusCode)
                return UpdateFetchResult.Fail(UpdateFetchOutcome.HttpError, $"HTTP {(int)resp.StatusCode}.");

            await using var body = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[ChunkSize];
            long total = 0;
            int read;
            while ((read = await body.ReadAsync(chunk.AsMemory(0, ChunkSize), cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The cap is tested before the chunk is written, so the buffer never holds more
                // than maxBytes; e.g. with maxBytes 100000 the second 64 KiB read (total 131072)
                // fails without being stored.
                total += read;
                if (total > maxBytes)
                    return UpdateFetchResult.Fail(UpdateFetchOutcome.TooLarge, $"Response exceeded {maxBytes} bytes.");
                buffer.Write(chunk, 0, read);
            }
            // An empty body with a non-negative cap is returned as Ok with a zero-length array.
            return new UpdateFetchResult(UpdateFetchOutcome.Ok, string.Empty, buffer.ToArray());
        }
        catch (OperationCanceledException)
        {
            return UpdateFetchResult.Fail(UpdateFetchOutcome.Canceled, "Fetch canceled.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return UpdateFetchResult.Fail(UpdateFetchOutcome.Network, ex.Message);
        }
    }

    // Download to a caller-owned stream, authorized by EXACT size: the package is
    // read chunk by chunk and rejected the instant it exceeds exactBytes, and a
    // shorter stream is judged Truncated after the read ends - no unbounded buffer.
    public async Task<UpdateFetchResult> DownloadToAsync(Uri url, long exactBytes, Stream destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(destination);
        // Zero or negative sizes are refused up front and reported as TooLarge, since no download
        // could match them.
        if (exactBytes <= 0)
            return UpdateFetchResult.Fail(
                UpdateFetchOutcome.TooLarge,
                "Expected size must be positive.");
        var rejected = RejectUrl(url);
        if (rejected is not null) return rejected;

        long total = 0;
        try
        {
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (IsRedirect(resp))
                return UpdateFetchResult.Fail(UpdateFetchOutcome.Redirected, "Server returned a redirect; redirects are not followed.");
            if (!resp.IsSuccessStatusCode)
                return UpdateFetchResult.Fail(UpdateFetchOutcome.HttpError, $"HTTP {(int)resp.StatusCode}.");

            await using var body = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var chunk = new byte[ChunkSize];
            int read;
            while ((read = await body.ReadAsync(chunk.AsMemory(0, ChunkSize), cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                // A stream one byte over the authorized size fails here, but bytes of earlier
                // chunks are already in destination; the caller owns discarding them.
                if (total > exactBytes)
                    return UpdateFetchResult.Fail(
                        UpdateFetchOutcome.TooLarge,
                        $"Package exceeded the authorized {exactBytes} bytes.");
                await destination.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            // Reached only when total is at most exactBytes, so any inequality here means the
            // server sent fewer bytes.
            if (total != exactBytes)
                return UpdateFetchResult.Fail(
                    UpdateFetchOutcome.Truncated,
                    $"Package was {total} bytes; the manifest authorized exactly {exactBytes}.");

            // Flush happens only on an exact-size Ok; failure paths return without flushing
            // destination.
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            return new UpdateFetchResult(UpdateFetchOutcome.Ok, string.Empty);
        }
        catch (OperationCanceledException)
        {
            return UpdateFetchResult.Fail(UpdateFetchOutcome.Canceled, "Download canceled.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return UpdateFetchResult.Fail(UpdateFetchOutcome.Network, ex.Message);
        }
    }

    private static bool IsRedirect(HttpResponseMessage resp)
    {
        int code = (int)resp.StatusCode;
        // Any 3xx status counts, including 304, so none of them is ever treated as a body.
        return code is >= 300 and < 400;
    }
}
