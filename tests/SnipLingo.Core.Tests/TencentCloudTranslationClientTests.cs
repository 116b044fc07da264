/*
 * Tests the Tencent Cloud translation client against a fake HTTP handler and a frozen clock, so
 * the headers, JSON body and TC3 signature it sends can be recomputed exactly. Each test builds a
 * client through Create, calls TranslateAsync or TestConnectionAsync, then inspects the requests
 * the handler recorded or the failure kind returned. The error cases check that service error
 * codes and HTTP statuses map to failure kinds, and that neither credential appears in an
 * exception message.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class TencentCloudTranslationClientTests
{
    /// <summary>
    /// The fixed instant feeds both the X-TC-Timestamp header and the signing date, and its UTC
    /// date 2024-03-05 is the one used in the credential scope below.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 3, 5, 1, 2, 3, TimeSpan.Zero);
    /// <summary>
    /// The secret id carries surrounding spaces, but the Authorization header expected later holds
    /// plain AKIDtest, so the client must trim it before signing.
    /// </summary>
    private static readonly TencentCloudTranslationProvider Provider = new(" AKIDtest ", "tc-secret", "ap-shanghai");

    /// <summary>
    /// Returns the client with its handler so a test can read back the recorded requests. The
    /// status defaults to 200, so an error body can also arrive with a success code.
    /// </summary>
    private static (TencentCloudTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new TencentCloudTranslationClient(new HttpClient(handler), new FixedClock(Now)), handler);
    }

    [Fact]
    public async Task Translate_posts_a_TC3_signed_TextTranslate_and_reads_TargetText()
    {
        var (client, handler) = Create("""{"Response":{"TargetText":"Hello","RequestId":"r"}}""");

        // The target is passed as a language name, and the body check below expects it to be sent
        // as the code en with the source left as auto.
        Assert.Equal("Hello", await client.TranslateAsync(Provider, "你好", "English"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://tmt.tencentcloudapi.com/", request.RequestUri!.AbsoluteUri);
        Assert.Equal("tmt.tencentcloudapi.com", request.Headers.Host);
        Assert.Equal("application/json; charset=utf-8", string.Join(",", request.Content!.Headers.GetValues("Content-Type")));
        Assert.Equal("TextTranslate", Header(request, "X-TC-Action"));
        Assert.Equal("2018-03-21", Header(request, "X-TC-Version"));
        Assert.Equal("ap-shanghai", Header(request, "X-TC-Region"));
        // The fixed clock's Unix seconds, sent as a decimal string and reused unchanged in the
        // string to sign.
        var timestamp = Now.ToUnixTimeSeconds().ToString();
        Assert.Equal(timestamp, Header(request, "X-TC-Timestamp"));
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal(("你好", "auto", "en"), (json.GetProperty("SourceText").GetString(), json.GetProperty("Source").GetString(), json.GetProperty("Target").GetString()));

        // TC3-HMAC-SHA256, worked through step by step as the service documents it.
        static string Sha(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        // The canonical request is the method, path /, an empty query string, the two lowercased
        // headers each ended by a newline, a blank line, the signed header list, then the
        // lowercase hex SHA-256 of the exact body sent.
        var canonical = "POST\n/\n\ncontent-type:application/json; charset=utf-8\nhost:tmt.tencentcloudapi.com\n\ncontent-type;host\n" + Sha(body);
        const string scope = "2024-03-05/tmt/tc3_request";
        // Key derivation starts from the literal TC3 prefix joined to the secret key, then HMACs
        // in turn the date, the service name and tc3_request. Any other order yields a different
        // key.
        var key = Encoding.UTF8.GetBytes("TC3tc-secret");
        foreach (var part in new[] { "2024-03-05", "tmt", "tc3_request" })
        {
            key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        }
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(key,
            Encoding.UTF8.GetBytes($"TC3-HMAC-SHA256\n{timestamp}\n{scope}\n{Sha(canonical)}")));
        // The Credential part repeats the trimmed secret id and the same scope that was signed.
        Assert.Equal($"TC3-HMAC-SHA256 Credential=AKIDtest/{scope}, SignedHeaders=content-type;host, Signature={signature}",
            Header(request, "Authorization"));
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        // Any TargetText counts as success; the probe text actually sent is the Chinese phrase
        // checked on the next line.
        var (ok, okHandler) = Create("""{"Response":{"TargetText":"Connection test"}}""");
        Assert.Equal(new ConnectionTestResult(true), await ok.TestConnectionAsync(Provider));
        Assert.Equal("连接测试", JsonDocument.Parse(Assert.Single(okHandler.Requests).Body).RootElement.GetProperty("SourceText").GetString());

        // The AuthFailure code arrives with HTTP 200, so the failure kind has to come from
        // Response.Error rather than from the status.
        var (denied, _) = Create("""{"Response":{"Error":{"Code":"AuthFailure.SecretIdNotFound","Message":"no such id"}}}""");
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        // This handler must never be called: a blank secret key and a region containing a space
        // are both rejected locally as BadResponse before any request is sent.
        var (unused, unusedHandler) = Create("{}");
        var invalid = await unused.TestConnectionAsync(Provider with { SecretKey = " " });
        Assert.Equal((false, TranslationFailureKind.BadResponse), (invalid.IsSuccess, invalid.FailureKind));
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Provider with { Region = "ap shanghai" })).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    [Theory]
    [InlineData(200, """{"Response":{"Error":{"Code":"AuthFailure.SignatureFailure","Message":"bad tc-secret for AKIDtest"}}}""", TranslationFailureKind.Unauthorized)]
    [InlineData(200, """{"Response":{"Error":{"Code":"RequestLimitExceeded","Message":"slow down"}}}""", TranslationFailureKind.RateLimited)]
    [InlineData(200, """{"Response":{"Error":{"Code":"FailedOperation.NoFreeAmount"}}}""", TranslationFailureKind.RateLimited)]
    [InlineData(500, """{"Response":{"Error":{"Code":"InternalError.BackendTimeout","Message":"m"}}}""", TranslationFailureKind.Timeout)]
    [InlineData(200, """{"Response":{"Error":{"Code":"UnsupportedOperation.UnsupportedLanguage"}}}""", TranslationFailureKind.BadResponse)]
    [InlineData(429, "busy", TranslationFailureKind.RateLimited)]
    [InlineData(403, "", TranslationFailureKind.Unauthorized)]
    [InlineData(200, """{"Response":{"TargetText":" "}}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"Response":{}}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, "not json", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_credentials_redacted(int status, string body, TranslationFailureKind kind)
    {
        // The cases cover error codes on 200, a code on 500 mapping to Timeout, bare statuses with
        // non-JSON or empty bodies, and replies lacking a usable TargetText. For example, 429 with
        // the body busy maps to RateLimited from the status alone.
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "你好", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("tc-secret", error.Message);
        Assert.DoesNotContain("AKIDtest", error.Message);
        // Only the first case's body contains the secret, so the redaction marker must appear
        // there and nowhere else, and the secret id must be scrubbed as well.
        Assert.Equal(body.Contains("tc-secret"), error.Message.Contains("<redacted>"));
    }

    /// <summary>
    /// Joins every value of a request header with commas, so a duplicated header would fail the
    /// equality checks.
    /// </summary>
    private static string Header(HttpRequestMessage request, string name) => string.Join(",", request.Headers.GetValues(name));
}

/// <summary>
/// A time provider that always reports the same instant, making timestamps and signatures
/// reproducible. It is file-scoped, so each test file can declare its own.
/// </summary>
file sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}
