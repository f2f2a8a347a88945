using System.Net.Http.Json;
using System.Text.Json;
using LanteLin.Cloud.Client;
using LanteLin.Core.Licensing.V2;
using LanteLin.Licensing.Contracts;

namespace LanteLin.Core.Licensing;

/// <summary>The self-activation request file (PREP-09, ADR-0003): enough for the operator to issue a license.</summary>
public sealed record ActivationRequestFile(
    string InstallationId, string ProductVersion, string MachineFingerprint, string Nonce, DateTimeOffset RequestedAt,
    string? ProductId = null);

/// <summary>The deactivation request file: frees the activation slot of a known license.</summary>
public sealed record DeactivationRequestFile(
    string LicenseId, string InstallationId, string Nonce, DateTimeOffset RequestedAt);

/// <summary>Governed licensing (PREP-08): the explicit Cloud resolver activation consults instead of an unset Uri.</summary>
public static class ActivationEndpoint
{
    public static Uri Governed { get; } = new Uri("https://api.licensing.example");
    public static Uri Resolve() => Governed;
    /// <summary>
    /// Relative resolution against the base keeps its path only when it ends in a slash; this base
    /// has no path, so the result is the root plus activate.
    /// </summary>
    public static Uri ActivateUrl => new Uri(Resolve(), "activate");

    /// <summary>Adapts the Cloud online activation endpoint to the activation core. Transport failures propagate
    /// to the caller.</summary>
    public static Func<ActivationRequestV2, CancellationToken, Task<ActivationResponseV2>> CreateOnlineActivator(
        HttpClient httpClient, string? productId = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        // Two retries and a 15-second timeout per attempt, so one activation can take several
        // timeouts before failing.
        var activation = new LicenseActivationHttpClient(
            new HttpPipeline(httpClient, new RequestExecutor(new RetryPolicy(2, null), new TimeoutPolicy(TimeSpan.FromSeconds(15)))),
            Resolve(), productId);
        // Returns the bound method so callers depend only on the delegate shape, not the HTTP
        // client.
        return activation.ActivateAsync;
    }
}

/// <summary>Text JSON codec for the activation/deactivation request files.</summary>
public static class ActivationRequestCodec
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, so files written here read
    /// back regardless of property casing.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string WriteRequest(ActivationRequestFile request) => JsonSerializer.Serialize(request, FileJson);

    /// <summary>Reads an activation request file; null when malformed (callers regenerate rather than fail).</summary>
    public static ActivationRequestFile? ReadRequest(string json)
    {
        // Only JSON errors map to null; other exceptions, such as a null json argument, still
        // propagate.
        try { return JsonSerializer.Deserialize<ActivationRequestFile>(json, FileJson); }
        catch (JsonException) { return null; }
    }

    public static string WriteDeactivation(DeactivationRequestFile request) => JsonSerializer.Serialize(request, FileJson);

}
