using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LanteLin.Contracts;

namespace LanteLin.Tests.Service.Jobs;

/// <summary>
/// Cloud reputation and the dark-web breach check through the started service, against the
/// stand-in server (stubs/IntelServer) started on a free loopback port with its data files.
/// </summary>
[Collection(ServiceStartCollection.Name)]
public sealed class CloudIntelligenceJobTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    // The shared service only ever gets the Clean answer, so it records no finding for the
    // off-by-default tests to see; the Malicious hash is asked only after consent is revoked.
    private static readonly string CleanHash = new('1', 64), MaliciousHash = new('2', 64), UnlistedHash = new('3', 64);

    private readonly ServiceStartFixture _service;
    private readonly string _dir = Directory.CreateTempSubdirectory("lantelin-intel-").FullName;
    private readonly Process _server;
    private readonly string _url;

    public CloudIntelligenceJobTests(ServiceStartFixture service)
    {
        _service = service;
        File.WriteAllText(Path.Combine(_dir, "hashes.json"), $$"""
            [{"sha256":"{{CleanHash}}","verdict":"Clean","confidence":"High"},
             {"sha256":"{{MaliciousHash}}","verdict":"Malicious","confidence":"High"}]
            """);
        File.WriteAllText(Path.Combine(_dir, "breaches.json"), """
            [{"email":"leaked@example.com","breaches":[{"name":"ShopLeak","date":"2024-01-31","dataClasses":["Emails","Passwords"]}]}]
            """);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _url = $"http://127.0.0.1:{port}/";
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "IntelServer.dll"), port.ToString(), Path.Combine(_dir, "hashes.json"), Path.Combine(_dir, "breaches.json") })
            psi.ArgumentList.Add(a);
        _server = Process.Start(psi)!;
        Assert.StartsWith("IntelServer listening", _server.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task J49_Cloud_reputation_answers_from_the_configured_server_until_consent_is_revoked()
    {
        await using var client = _service.CreateClient();
        SetCloudProtectionResponse off;
        try
        {
            var on = await client.SetCloudProtectionAsync(new SetCloudProtectionRequest(true, true, _url + "reputation"), Ct);
            var listed = await client.CheckHashReputationAsync(CleanHash, Ct);
            var unlisted = await client.CheckHashReputationAsync(UnlistedHash, Ct);

            Assert.Equal("Ready", on.Status.State);
            Assert.Equal(("Clean", "High"), (listed.Reputation!.Verdict, listed.Reputation.Confidence));
            Assert.Equal("Unknown", unlisted.Reputation!.Verdict);
        }
        finally
        {
            off = await client.SetCloudProtectionAsync(new SetCloudProtectionRequest(false, false), Ct);
        }

        Assert.Equal("Off", off.Status.State);
        // The server lists this hash as Malicious, but with consent revoked it is never asked.
        var revoked = await client.CheckHashReputationAsync(MaliciousHash, Ct);
        Assert.Equal(("Unknown", "(none)"), (revoked.Reputation!.Verdict, revoked.Reputation.ProviderName));
    }

    [Fact]
    public async Task J50_Breach_check_finds_a_listed_address_and_its_breaches_only_with_consent()
    {
        // The DarkWeb endpoint is read at start, so this check runs in a service of its own started
        // with it set (the shared one stays off by default).
        var darkWeb = new ServiceStartFixture();
        var settings = Path.Combine(darkWeb.HomeDir, ".config", "LanteLin", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, $$$"""{"DarkWeb":{"Endpoint":"{{{_url}}}breaches"}}""");
        await darkWeb.InitializeAsync();
        try
        {
            await using var client = darkWeb.CreateClient();
            var listed = await client.CheckBreachAsync("Leaked@Example.com", consentGranted: true, Ct);
            var unlisted = await client.CheckBreachAsync("someone@example.com", consentGranted: true, Ct);
            var refused = await client.CheckBreachAsync("leaked@example.com", consentGranted: false, Ct);

            Assert.Equal("Found", listed.Status);
            var exposure = Assert.Single(listed.Exposures);
            Assert.Equal(("ShopLeak", "2024-01-31", "Emails, Passwords"), (exposure.BreachName, exposure.BreachDate, exposure.DataClasses));
            Assert.Equal((true, "NoMatches"), (unlisted.Accepted, unlisted.Status));
            Assert.Equal((false, "NotConsented"), (refused.Accepted, refused.Status));
        }
        finally
        {
            await darkWeb.DisposeAsync();
        }
    }
}
