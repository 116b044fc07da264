/*
 * Tests the Huawei Cloud machine translation client. It posts a JSON text translation to a
 * regional endpoint built from region and project id, and signs the request with SDK-HMAC-SHA256.
 * A fixed TimeProvider pins the X-Sdk-Date header, so the test can rebuild the canonical request,
 * the string to sign and the HMAC, then compare the Authorization header exactly. Error replies
 * map to failure kinds with both keys and the project id redacted, and connection tests return
 * results instead of throwing.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class HuaweiTranslationClientTests
{
    private static readonly DateTimeOffset Now = new(2024, 3, 5, 1, 2, 3, TimeSpan.Zero);
    /// <summary>
    /// The first value is sent as Access and the second keys the HMAC. The slash in the project id
    /// checks that it is percent-escaped as one path segment.
    /// </summary>
    private static readonly HuaweiTranslationProvider Provider = new("hw-ak", "hw-sk", "proj/1", "cn-north-4");

    private static (HuaweiTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new HuaweiTranslationClient(new HttpClient(handler), new FixedClock(Now)), handler);
    }

    [Fact]
    public async Task Translate_posts_a_signed_text_translation_and_reads_translated_text()
    {
        var (client, handler) = Create("""{"src_text":"你好","translated_text":"Hello","from":"zh","to":"en"}""");

        // The target english is sent as en, and the source as auto.
        Assert.Equal("Hello", await client.TranslateAsync(Provider, "你好", "english"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://nlp-ext.cn-north-4.myhuaweicloud.com/v1/proj%2F1/machine-translation/text-translation",
            request.RequestUri!.AbsoluteUri);
        // The pinned clock time in basic ISO 8601 form, with no separators.
        Assert.Equal("20240305T010203Z", Assert.Single(request.Headers.GetValues("X-Sdk-Date")));
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal(("你好", "auto", "en"), (json.GetProperty("text").GetString(), json.GetProperty("from").GetString(), json.GetProperty("to").GetString()));

        // The gateway signs the path with a trailing "/" and the same basic ISO 8601 date.
        static string Sha(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        // Canonical request: method, path, an empty query line, then the lower-case headers sorted
        // by name, one per line. After a blank line come the signed header list and the hex
        // SHA-256 of the body.
        var canonical = "POST\n/v1/proj%2F1/machine-translation/text-translation/\n\n" +
            "content-type:application/json; charset=utf-8\nhost:nlp-ext.cn-north-4.myhuaweicloud.com\nx-sdk-date:20240305T010203Z\n\n" +
            $"content-type;host;x-sdk-date\n{Sha(body)}";
        // The string to sign joins the algorithm name, the date and the hash of the canonical
        // request. The secret key is used directly as the HMAC key, with no derived key.
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes("hw-sk"), Encoding.UTF8.GetBytes($"SDK-HMAC-SHA256\n20240305T010203Z\n{Sha(canonical)}")));
        Assert.Equal($"SDK-HMAC-SHA256 Access=hw-ak, SignedHeaders=content-type;host;x-sdk-date, Signature={signature}",
            Assert.Single(request.Headers.GetValues("Authorization")));
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, _) = Create("""{"translated_text":"Connection test"}""");
        Assert.True((await ok.TestConnectionAsync(Provider)).IsSuccess);

        var (denied, _) = Create("""{"error_code":"APIGW.0301","error_msg":"Incorrect IAM authentication information"}""", HttpStatusCode.Unauthorized);
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        var (unused, unusedHandler) = Create("{}");
        // A blank project id or a region containing a dot is refused before any request, since
        // both go into the URL.
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Provider with { ProjectId = " " })).FailureKind);
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Provider with { Region = "cn.north" })).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// A 403 with a plain-text body still maps to Unauthorized by status. A 200 that carries
    /// error_code, or an empty translated_text, is BadResponse.
    /// </summary>
    [Theory]
    [InlineData(401, """{"error_code":"APIGW.0301","error_msg":"hw-ak / hw-sk / proj/1 rejected"}""", TranslationFailureKind.Unauthorized)]
    [InlineData(400, """{"error_code":"NLP.0301","error_msg":"text too long for hw-ak"}""", TranslationFailureKind.BadResponse)]
    [InlineData(429, """{"error_code":"","error_msg":""}""", TranslationFailureKind.RateLimited)]
    [InlineData(403, "forbidden", TranslationFailureKind.Unauthorized)]
    [InlineData(200, """{"translated_text":""}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"error_code":"NLP.0101"}""", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_credentials_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "你好", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("hw-", error.Message);
        Assert.DoesNotContain("proj/1", error.Message);
        // Only replies that echoed a credential get <redacted>; in the 401 case proj/1 is removed
        // as well.
        Assert.Equal(body.Contains("hw-"), error.Message.Contains("<redacted>"));
    }
}

/// <summary>
/// A TimeProvider that always returns the instant it was built with, so date headers and signatures
/// are deterministic. Being file-scoped, it cannot clash with types in other test files.
/// </summary>
file sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}
