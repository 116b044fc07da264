/*
 * Tests the Volcengine translation client against a fake handler and a frozen clock, so its signed
 * POST can be rebuilt and compared byte for byte. Translation reads the first item of
 * TranslationList, and the connection test reports failures as results. The theory maps error
 * codes, statuses and empty replies to failure kinds and checks that the access key and secret
 * never reach exception messages.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class VolcengineTranslationClientTests
{
    /// <summary>
    /// This instant gives the X-Date 20240305T010203Z and the date 20240305 used in the scope.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 3, 5, 1, 2, 3, TimeSpan.Zero);
    private static readonly VolcengineTranslationProvider Provider = new("AKLTtest", "volc-secret", "cn-north-1");

    private static (VolcengineTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new VolcengineTranslationClient(new HttpClient(handler), new FixedClock(Now)), handler);
    }

    [Fact]
    public async Task Translate_posts_a_signed_TranslateText_and_reads_the_first_translation()
    {
        var (client, handler) = Create("""{"TranslationList":[{"Translation":"Hello","DetectedSourceLanguage":"zh"}],"ResponseMetadata":{"RequestId":"r"}}""");

        // en-GB is sent as en, with the region subtag dropped.
        Assert.Equal("Hello", await client.TranslateAsync(Provider, "你好", "en-GB"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        // Action and Version travel in the query string, which is why they reappear as the
        // canonical query below.
        Assert.Equal("https://open.volcengineapi.com/?Action=TranslateText&Version=2020-06-01", request.RequestUri!.AbsoluteUri);
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("你好", json.GetProperty("TextList")[0].GetString());
        Assert.Equal("en", json.GetProperty("TargetLanguage").GetString());

        // HMAC-SHA256 signature V4 as the service documents it: key chain date, region, service, "request".
        static byte[] Hmac(byte[] key, string value) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(value));
        static string Sha(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        // The X-Content-Sha256 header must equal the hex SHA-256 of the exact body; it is both
        // sent and signed.
        var payloadHash = Sha(body);
        Assert.Equal(payloadHash, request.Headers.GetValues("X-Content-Sha256").Single());
        Assert.Equal("20240305T010203Z", request.Headers.GetValues("X-Date").Single());
        // The canonical request is the method, path, query, three lowercased headers each ending
        // in a newline, a blank line, the signed header names, then the payload hash.
        var canonical = $"POST\n/\nAction=TranslateText&Version=2020-06-01\nhost:open.volcengineapi.com\nx-content-sha256:{payloadHash}\nx-date:20240305T010203Z\n\nhost;x-content-sha256;x-date\n{payloadHash}";
        const string scope = "20240305/cn-north-1/translate/request";
        // Unlike the TC3 chain, the secret itself is the first key, with no prefix added.
        var key = Encoding.UTF8.GetBytes("volc-secret");
        foreach (var part in new[] { "20240305", "cn-north-1", "translate", "request" })
        {
            key = Hmac(key, part);
        }
        var signature = Convert.ToHexStringLower(Hmac(key, $"HMAC-SHA256\n20240305T010203Z\n{scope}\n{Sha(canonical)}"));
        Assert.Equal($"HMAC-SHA256 Credential=AKLTtest/{scope}, SignedHeaders=host;x-content-sha256;x-date, Signature={signature}",
            request.Headers.GetValues("Authorization").Single());
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, _) = Create("""{"TranslationList":[{"Translation":"Connection test"}]}""");
        Assert.True((await ok.TestConnectionAsync(Provider)).IsSuccess);

        // A 401 carrying a SignatureDoesNotMatch code maps to Unauthorized.
        var (denied, _) = Create("""{"ResponseMetadata":{"Error":{"Code":"SignatureDoesNotMatch","Message":"m"}}}""", HttpStatusCode.Unauthorized);
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        var (unused, unusedHandler) = Create("{}");
        // An empty secret access key fails locally as BadResponse, and no request reaches the
        // handler.
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Provider with { SecretAccessKey = "" })).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// An auth error code on HTTP 200 still maps to Unauthorized, a 504 with an empty body maps to
    /// Timeout, and an empty list or a blank first translation is BadResponse.
    /// </summary>
    [Theory]
    [InlineData(200, """{"ResponseMetadata":{"Error":{"Code":"InvalidAuthorization","Message":"volc-secret / AKLTtest"}}}""", TranslationFailureKind.Unauthorized)]
    [InlineData(429, """{"ResponseMetadata":{"Error":{"Code":"FlowLimitExceeded","Message":"slow"}}}""", TranslationFailureKind.RateLimited)]
    [InlineData(400, """{"ResponseMetadata":{"Error":{"Code":"InvalidParameter","Message":"volc-secret?"}}}""", TranslationFailureKind.BadResponse)]
    [InlineData(403, """{"ResponseMetadata":{"Error":{}}}""", TranslationFailureKind.Unauthorized)]
    [InlineData(504, "", TranslationFailureKind.Timeout)]
    [InlineData(200, """{"TranslationList":[]}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"TranslationList":[{"Translation":"  "}]}""", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_credentials_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "你好", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("volc-secret", error.Message);
        Assert.DoesNotContain("AKLTtest", error.Message);
        // Only bodies one and three contain the secret, so only those messages carry the marker,
        // while the access key id must be absent in every case.
        Assert.Equal(body.Contains("volc-secret"), error.Message.Contains("<redacted>"));
    }
}

file sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}
