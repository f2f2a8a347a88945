namespace LanteLin.Core.Update;

// The ONLY governed update host. Pinned so the client can never be redirected to
// an arbitrary URL by a future caller; the transport refuses anything else.
public static class UpdateEndpoint
{
    // The governed HTTPS origin.
    public static Uri Governed { get; } = new Uri(UpdateApi.ProductionBaseUrl);

    // The single allow-listed host (governed production host).
    public static IReadOnlySet<string> AllowedHosts { get; } = new HashSet<string>(
        new[] { UpdateApi.ProductionHost }, StringComparer.OrdinalIgnoreCase);

    // Resolve the governed origin.
    public static Uri Resolve() => Governed;

    // The governed manifest URL: <origin>/update/<product>/<channel>/manifest,
    // with no version query.
    public static Uri ManifestUrl(string product, string channel)
        => new Uri(Resolve(), UpdateApi.ManifestPath(product, channel));
}
