/*
 * Checks the Aliyun translation client against canned HTTP replies. Each test builds a client over
 * a fake handler that returns one fixed body and status, a clock frozen at one instant and a fixed
 * nonce, so the signed form it posts is fully predictable. The first test recomputes the expected
 * signature on its own from the posted form. The others check how replies and bad settings map to
 * failure kinds, and that the credentials never reach an error message.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class AliyunTranslationClientTests
{
    private static readonly DateTimeOffset Now = new(2024, 3, 5, 1, 2, 3, TimeSpan.FromHours(8));
    /// <summary>
    /// The secret is padded with spaces, and the signature test keys HMAC with the trimmed value,
    /// so the client has to trim it before signing.
    /// </summary>
    private static readonly AliyunTranslationProvider Provider = new("LTAItest", " ali-secret ", "cn-shanghai");

    private static (AliyunTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new AliyunTranslationClient(new HttpClient(handler), new FixedClock(Now), () => "nonce-1"), handler);
    }

    [Fact]
    public async Task Translate_posts_a_signed_TranslateGeneral_form_and_reads_Data_Translated()
    {
        var (client, handler) = Create("""{"Code":"200","Data":{"Translated":"Hello world","WordCount":"4"},"RequestId":"r"}""");

        Assert.Equal("Hello world", await client.TranslateAsync(Provider, "你好 世界", "EN-US"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        // The request goes to one fixed endpoint even though the provider names a different
        // region; the region only travels in the form as RegionId.
        Assert.Equal("https://mt.cn-hangzhou.aliyuncs.com/", request.RequestUri!.AbsoluteUri);
        var form = HttpUtility.ParseQueryString(body);
        Assert.Equal("你好 世界", form["SourceText"]);
        // The region-qualified target "EN-US" is sent as the lowercase base code "en".
        Assert.Equal("en", form["TargetLanguage"]);
        Assert.Equal("auto", form["SourceLanguage"]);
        Assert.Equal("TranslateGeneral", form["Action"]);
        Assert.Equal("2018-10-12", form["Version"]);
        Assert.Equal("cn-shanghai", form["RegionId"]);
        Assert.Equal("LTAItest", form["AccessKeyId"]);
        // The clock's +08:00 offset is subtracted, so 01:02:03 local time becomes 17:02:03 UTC on
        // the previous day.
        Assert.Equal("2024-03-04T17:02:03Z", form["Timestamp"]);
        Assert.Equal("nonce-1", form["SignatureNonce"]);

        // RPC signature: HMAC-SHA1 keyed with "secret&" over POST&%2F& and the sorted, percent-encoded query.
        var query = string.Join("&", form.AllKeys.Where(key => key != "Signature").Order(StringComparer.Ordinal)
            .Select(key => Uri.EscapeDataString(key!) + "=" + Uri.EscapeDataString(form[key]!)));
        // The string to sign is every posted field except Signature, sorted ordinally and escaped
        // pair by pair, then escaped once more as a whole. It must match the client's string byte
        // for byte.
        var expected = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes("ali-secret&"),
            Encoding.UTF8.GetBytes("POST&%2F&" + Uri.EscapeDataString(query))));
        Assert.Equal(expected, form["Signature"]);
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, _) = Create("""{"Code":"200","Data":{"Translated":"Connection test"}}""");
        Assert.True((await ok.TestConnectionAsync(Provider)).IsSuccess);

        var (denied, _) = Create("""{"Code":"InvalidAccessKeyId.NotFound","Message":"m"}""", HttpStatusCode.NotFound);
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        // The handler would answer "{}", but an empty key id or a region containing an underscore
        // is refused before any request, which the empty request list below confirms.
        var (unused, unusedHandler) = Create("{}");
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Provider with { AccessKeyId = "" })).FailureKind);
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Provider with { Region = "cn_shanghai" })).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// Each row pairs a reply with its expected kind. A signature mismatch gives Unauthorized,
    /// throttling gives RateLimited and an unknown code gives BadResponse. Without a code the
    /// status decides (403, 504, 429), and a success code without non-blank Translated text is
    /// BadResponse.
    /// </summary>
    [Theory]
    [InlineData(400, """{"Code":"SignatureDoesNotMatch","Message":"signed with ali-secret by LTAItest"}""", TranslationFailureKind.Unauthorized)]
    [InlineData(200, """{"Code":"Throttling.User","Message":"slow"}""", TranslationFailureKind.RateLimited)]
    [InlineData(200, """{"Code":"10001","Message":"ali-secret timed out"}""", TranslationFailureKind.BadResponse)]
    [InlineData(403, """{"Code":"","Message":"no code"}""", TranslationFailureKind.Unauthorized)]
    [InlineData(504, "gateway", TranslationFailureKind.Timeout)]
    [InlineData(429, "", TranslationFailureKind.RateLimited)]
    [InlineData(200, """{"Code":"200","Data":{}}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"Code":"200","Data":{"Translated":" "}}""", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_credentials_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "你好", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("ali-secret", error.Message);
        Assert.DoesNotContain("LTAItest", error.Message);
        // The redaction marker shows up exactly when the reply body contained the secret, so a
        // message is only marked where something was removed.
        Assert.Equal(body.Contains("ali-secret"), error.Message.Contains("<redacted>"));
    }
}

/// <summary>
/// Returns the same instant on every call, so the Timestamp field is identical from run to run.
/// </summary>
file sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}
