namespace LanteLin.Core.Update;

// The governed update-transport contract. Every value is pinned, so anything off
// it refuses by construction: an unknown host or non-HTTPS URL is refused at the
// transport boundary (no redirect followed), and a wrong/missing signer refuses
// verification.
public static class UpdateApi
{
    // Governed production host + the paths it serves. GET <host>/<path>.
    public const string ProductionHost = "updates.vendor.example";
    /// <summary>
    /// Built from ProductionHost so the base URL and the host allow-list cannot drift apart.
    /// </summary>
    public const string ProductionBaseUrl = "https://" + ProductionHost;

    // Server paths (the governed publish shape).
    public static string ManifestPath(string product, string channel) =>
        $"update/{product}/{channel}/manifest";
}
