/*
 * Checks the client that posts a signed form for translation: the form fields, the MD5 signature
 * built from them, connection-test results, and how replies map to failure kinds with the key
 * redacted. Create uses a clock pinned to Now, so the millisecond timestamp, and the hash over it,
 * come out the same on every run.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class NiuTransTranslationClientTests
{
    /// <summary>
    /// The 456 ms part shows that the timestamp keeps milliseconds: 1709600523456 is this instant
    /// in Unix milliseconds.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 3, 5, 1, 2, 3, 456, TimeSpan.Zero);
    /// <summary>
    /// The key is padded with spaces, and the hash uses it trimmed.
    /// </summary>
    private static readonly NiuTransTranslationProvider Provider = new(" niu-key ", "niu-app");

    private static (NiuTransTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new NiuTransTranslationClient(new HttpClient(handler), new FixedClock(Now)), handler);
    }

    [Fact]
    public async Task Translate_posts_a_signed_form_and_reads_tgtText()
    {
        var (client, handler) = Create("""{"from":"zh","to":"ko","tgtText":"안녕하세요"}""");

        Assert.Equal("안녕하세요", await client.TranslateAsync(Provider, "你好", "Korean"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://api.niutrans.com/v2/text/translate", request.RequestUri!.AbsoluteUri);
        var form = HttpUtility.ParseQueryString(body);
        // The source goes out as auto, and the target name Korean goes out as ko.
        Assert.Equal(("auto", "ko", "你好", "niu-app"), (form["from"], form["to"], form["srcText"], form["appId"]));
        Assert.Equal("1709600523456", form["timestamp"]);
        // The key is not sent as a field; it only enters the hash.
        Assert.Null(form["apikey"]);
        // The signed string is the other fields plus apikey, sorted by name and joined with &
        // without URL-encoding. That string is then hashed to lowercase hex MD5.
        var authStr = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(
            "apikey=niu-key&appId=niu-app&from=auto&srcText=你好&timestamp=1709600523456&to=ko")));
        Assert.Equal(authStr, form["authStr"]);
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, _) = Create("""{"tgtText":"Connection test"}""");
        Assert.True((await ok.TestConnectionAsync(Provider)).IsSuccess);

        // A 200 reply with errorCode 20001 comes back as an Unauthorized result.
        var (denied, _) = Create("""{"errorCode":"20001","errorMsg":"bad apikey"}""");
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        var (unused, unusedHandler) = Create("{}");
        // A null AppId is refused before sending, so the handler records no request.
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Provider with { AppId = null })).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// Both the errorCode and error_code spellings are read, and an error code wins over tgtText.
    /// HTTP 429 wins over an auth code in the body. An empty tgtText or a non-object body gives
    /// BadResponse.
    /// </summary>
    [Theory]
    [InlineData(200, """{"errorCode":"20001","errorMsg":"apikey niu-key is wrong"}""", TranslationFailureKind.Unauthorized)]
    [InlineData(200, """{"error_code":"10001","error_msg":"too many"}""", TranslationFailureKind.RateLimited)]
    [InlineData(200, """{"errorCode":"13001","errorMsg":"niu-key: text too long","tgtText":"x"}""", TranslationFailureKind.BadResponse)]
    [InlineData(429, """{"errorCode":"20001"}""", TranslationFailureKind.RateLimited)]
    [InlineData(401, "", TranslationFailureKind.Unauthorized)]
    [InlineData(200, """{"tgtText":""}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, "[1]", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_the_key_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "你好", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("niu-key", error.Message);
        Assert.Equal(body.Contains("niu-key"), error.Message.Contains("<redacted>"));
    }
}

file sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}
