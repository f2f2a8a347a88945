// Stand-in for the two outside servers the service's cloud features call, which can't be had here:
// - the hash-reputation server of cloud protection (HttpCloudReputationProvider): POST /reputation with a JSON
//   array of SHA-256 hashes; answers the entries of the hashes file for the hashes it lists, one per hash;
// - the k-anonymized breach server of dark-web monitoring (HttpBreachProvider): GET /breaches/{five hex digits};
//   answers, for each address of the breaches file whose SHA-256 starts with them, the rest of the hash and
//   its breaches.
// Usage: IntelServer <port> <hashes.json> <breaches.json>, listening on 127.0.0.1 only.
//   hashes.json:   [{"sha256":"…","verdict":"Malicious","confidence":"High"}, …]
//   breaches.json: [{"email":"…","breaches":[{"name":"…","date":"2024-01-31","dataClasses":["Passwords"]}]}, …]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var hashes = JsonNode.Parse(File.ReadAllText(args[1]))!.AsArray();
var addresses = JsonNode.Parse(File.ReadAllText(args[2]))!.AsArray()
    .Select(a => (Hash: Sha256Hex((string)a!["email"]!), Breaches: a["breaches"]!))
    .ToList();

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"IntelServer listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url!.AbsolutePath.TrimEnd('/');
    var prefix = path.StartsWith("/breaches/") ? path["/breaches/".Length..].ToLowerInvariant() : "";
    JsonArray? answer = null;
    if (request.HttpMethod == "POST" && path == "/reputation")
    {
        var asked = JsonSerializer.Deserialize<string[]>(request.InputStream) ?? [];
        answer = new JsonArray(hashes
            .Where(h => asked.Contains((string)h!["sha256"]!, StringComparer.OrdinalIgnoreCase))
            .Select(h => h!.DeepClone()).ToArray());
    }
    // A range is exactly five hex digits, so a full hash (or an address) is never accepted.
    else if (request.HttpMethod == "GET" && prefix.Length == 5 && prefix.All(Uri.IsHexDigit))
    {
        answer = new JsonArray(addresses
            .Where(a => a.Hash.StartsWith(prefix))
            .Select(a => (JsonNode)new JsonObject { ["suffix"] = a.Hash[5..], ["breaches"] = a.Breaches.DeepClone() })
            .ToArray());
    }

    context.Response.StatusCode = answer is null ? 400 : 200;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer?.ToJsonString() ?? "[]"));
    context.Response.Close();
}

static string Sha256Hex(string email) =>
    Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())));
