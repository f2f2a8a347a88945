/*
 * Checks what the two HTTP providers put on the wire. A handler records every request and its body
 * and answers each with the same canned JSON. The breach test shows a range query: only the first
 * five hex digits of the address hash are sent, and the rest of the hash is matched against the
 * reply. The reputation test shows a single POST of the normalised hashes, with the key in the
 * configured header.
 */
using System.Net;
using System.Security.Cryptography;
using LanteLin.Core.CloudIntelligence;
using LanteLin.Core.CloudIntelligence.DarkWeb;

namespace LanteLin.Tests.Core.CloudIntelligence;

public sealed class HttpProviderTests
{
    private sealed class RecordingHandler(string answer) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string? Body)> Sent { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before the response is returned, so the test can still inspect it
            // afterwards.
            Sent.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer) };
        }
    }

    [Fact]
    public async Task Breach_provider_sends_only_a_five_digit_prefix_and_matches_the_rest_of_the_hash_locally()
    {
        // Hash of the normalised address; the request below adds a leading space and mixed case,
        // so a match proves the provider trims and lowercases before hashing.
        var hash = Convert.ToHexStringLower(SHA256.HashData("leaked@example.com"u8));
        var handler = new RecordingHandler($$"""
            [{"suffix":"{{new string('0', 59)}}","breaches":[{"name":"OtherAddress","dataClasses":[]}]},
             {"suffix":"{{hash[5..]}}","breaches":[{"name":"ShopLeak","date":"2024-01-31","dataClasses":["Passwords"]}]}]
            """);
        var provider = new HttpBreachProvider(new HttpClient(handler), "http://breaches.test/range/");

        var results = await provider.LookupAsync(new[] { new BreachRequest(" Leaked@Example.com", "handle") }, CancellationToken.None);

        // Exactly one request was sent, to the base URL plus the five-character prefix.
        Assert.Equal("http://breaches.test/range/" + hash[..5], handler.Sent.Single().Request.RequestUri!.AbsoluteUri);
        var result = Assert.Single(results);
        Assert.Equal(("handle", "ShopLeak"), (result.CorrelationHandle, Assert.Single(result.Matches).BreachName));
    }

    [Fact]
    public async Task Reputation_provider_posts_only_the_hashes_with_the_api_key_in_the_named_header()
    {
        string a = new('a', 64), b = new('b', 64);
        var handler = new RecordingHandler($$"""[{"sha256":"{{a}}","verdict":"Malicious","confidence":"High"}]""");
        var provider = new HttpCloudReputationProvider(new HttpClient(handler), "http://reputation.test/v1", "X-Api-Key", "secret");

        var results = await provider.LookupAsync(new[] { new CloudReputationRequest(a.ToUpperInvariant()), new CloudReputationRequest(b) }, CancellationToken.None);

        var (request, body) = handler.Sent.Single();
        // The uppercase hash was lowercased, and the body is nothing but a JSON array of both
        // hashes.
        Assert.Equal($"[\"{a}\",\"{b}\"]", body);
        Assert.Equal("secret", Assert.Single(request.Headers.GetValues("X-Api-Key")));
        // Only the hash present in the reply produces a result; the second hash gets none.
        Assert.Equal((a, CloudReputationVerdict.Malicious), (Assert.Single(results).Sha256, results[0].Verdict));
    }
}
