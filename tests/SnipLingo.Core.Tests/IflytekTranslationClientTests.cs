/*
 * Checks the client that signs and posts translation requests, and the results it reports. Create
 * pairs the client with an HTTP handler that answers with a given body and status, and with a
 * clock pinned to Now, so the Date header and the signature come out the same on every run. The
 * first test rebuilds the digest and the HMAC signature from the recorded body. The other tests
 * cover connection-test results and how error replies map to failure kinds with credentials
 * redacted.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class IflytekTranslationClientTests
{
    /// <summary>
    /// The Date header asserted below is this instant in RFC 1123 form, so changing it changes that
    /// string and the signed input.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 3, 5, 1, 2, 3, TimeSpan.Zero);
    /// <summary>
    /// These are the app id, the API key and the secret, as the body and Authorization checks show.
    /// All three start with "xf-", so one DoesNotContain("xf-") covers every one of them.
    /// </summary>
    private static readonly IflytekTranslationProvider Provider = new("xf-app", "xf-key", "xf-secret");

    private static (IflytekTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new IflytekTranslationClient(new HttpClient(handler), new FixedClock(Now)), handler);
    }

    [Fact]
    public async Task Translate_posts_base64_text_with_digest_and_signature_and_reads_dst()
    {
        // The reply's from and to fields don't match the request, and only trans_result.dst is
        // read.
        var (client, handler) = Create("""{"code":0,"message":"success","data":{"result":{"from":"cn","to":"en","trans_result":{"dst":"こんにちは","src":"你好"}}}}""");

        Assert.Equal("こんにちは", await client.TranslateAsync(Provider, "你好", "Japanese"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://itrans.xfyun.cn/v2/its", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Tue, 05 Mar 2024 01:02:03 GMT", request.Headers.GetValues("Date").Single());
        Assert.Equal("itrans.xfyun.cn", request.Headers.Host);
        // The digest covers the exact UTF-8 bytes that were recorded, so the body must go out
        // exactly as it was hashed.
        Assert.Equal("SHA-256=" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(body))),
            request.Headers.GetValues("Digest").Single());
        // The signed lines end at the digest value, with no newline after it.
        var signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes("xf-secret"), Encoding.UTF8.GetBytes(
            "host: itrans.xfyun.cn\ndate: Tue, 05 Mar 2024 01:02:03 GMT\nPOST /v2/its HTTP/1.1\ndigest: " + request.Headers.GetValues("Digest").Single())));
        // Only the API key appears in this header. The secret is used just as the HMAC key, and
        // the headers list follows the order in which the signed lines are joined.
        Assert.Equal(
            $"api_key=\"xf-key\", algorithm=\"hmac-sha256\", headers=\"host date request-line digest\", signature=\"{signature}\"",
            request.Headers.GetValues("Authorization").Single());
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("xf-app", json.GetProperty("common").GetProperty("app_id").GetString());
        Assert.Equal("cn", json.GetProperty("business").GetProperty("from").GetString());
        Assert.Equal("ja", json.GetProperty("business").GetProperty("to").GetString());
        // The text travels as Base64 of its UTF-8 bytes.
        Assert.Equal("你好", Encoding.UTF8.GetString(Convert.FromBase64String(json.GetProperty("data").GetProperty("text").GetString()!)));

        // A Chinese target is no Chinese-to-Chinese request: the text goes out as English.
        var (toChinese, toChineseHandler) = Create("""{"code":0,"data":{"result":{"trans_result":{"dst":"你好"}}}}""");
        await toChinese.TranslateAsync(Provider, "Hello", "zh-CN");
        var business = JsonDocument.Parse(Assert.Single(toChineseHandler.Requests).Body).RootElement.GetProperty("business");
        Assert.Equal(("en", "cn"), (business.GetProperty("from").GetString(), business.GetProperty("to").GetString()));
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, _) = Create("""{"code":0,"data":{"result":{"trans_result":{"dst":"Connection test"}}}}""");
        Assert.True((await ok.TestConnectionAsync(Provider)).IsSuccess);

        // A 200 reply with a non-zero code still fails, and it comes back as an Unauthorized
        // result rather than an exception.
        var (denied, _) = Create("""{"code":10101,"message":"invalid signature"}""");
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        var (unused, unusedHandler) = Create("{}");
        // An empty secret is refused before sending, so the handler records no request.
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Provider with { ApiSecret = "" })).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// A non-zero code wins over a present dst. HTTP 401 gives Unauthorized whatever the body says.
    /// A 500 with no body, an empty dst or a missing result each give BadResponse.
    /// </summary>
    [Theory]
    [InlineData(200, """{"code":10110,"message":"app xf-app key xf-key"}""", TranslationFailureKind.Unauthorized)]
    [InlineData(200, """{"code":11200,"message":"licence limit"}""", TranslationFailureKind.RateLimited)]
    [InlineData(200, """{"code":10163,"message":"xf-secret bad param","data":{"result":{"trans_result":{"dst":"x"}}}}""", TranslationFailureKind.BadResponse)]
    [InlineData(401, """{"code":10101}""", TranslationFailureKind.Unauthorized)]
    [InlineData(500, "", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"code":0,"data":{"result":{"trans_result":{"dst":""}}}}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"code":0,"data":{}}""", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_credentials_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "你好", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("xf-", error.Message);
        // The marker appears exactly when the body held a credential, so the server's text is
        // quoted with the credentials replaced.
        Assert.Equal(body.Contains("xf-"), error.Message.Contains("<redacted>"));
    }
}

/// <summary>
/// This class is file-scoped, so the other test file can declare a FixedClock of the same name
/// without a clash.
/// </summary>
file sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}
