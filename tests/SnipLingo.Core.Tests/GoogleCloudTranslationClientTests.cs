/*
 * Tests the Google Cloud translation client with a recording fake handler. The client trims the
 * API key and sends it escaped in the query string. It posts q as an array together with target
 * and format in a JSON body, and reads translatedText from the first translation. Error replies
 * map to failure kinds using the code inside the JSON error when there is one and the HTTP status
 * otherwise, with the key redacted from messages.
 */
using System.Net;
using System.Text.Json;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class GoogleCloudTranslationClientTests
{
    /// <summary>
    /// Padding and a plus sign in the key check trimming and query escaping: + becomes %2B.
    /// </summary>
    private static readonly GoogleCloudTranslationProvider Provider = new(" g-key+1 ");

    private static (GoogleCloudTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new GoogleCloudTranslationClient(new HttpClient(handler)), handler);
    }

    [Fact]
    public async Task Translate_posts_q_and_target_with_the_key_in_the_query_and_reads_translatedText()
    {
        var (client, handler) = Create("""{"data":{"translations":[{"translatedText":"你好","detectedSourceLanguage":"en"}]}}""");

        // zh-Hans is sent as zh-CN, as the body check below shows.
        Assert.Equal("你好", await client.TranslateAsync(Provider, "Hello", "zh-Hans"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://translation.googleapis.com/language/translate/v2?key=g-key%2B1", request.RequestUri!.AbsoluteUri);
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("Hello", json.GetProperty("q")[0].GetString());
        Assert.Equal(("zh-CN", "text"), (json.GetProperty("target").GetString(), json.GetProperty("format").GetString()));
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, _) = Create("""{"data":{"translations":[{"translatedText":"连接测试"}]}}""");
        Assert.True((await ok.TestConnectionAsync(Provider)).IsSuccess);

        var (denied, _) = Create("""{"error":{"code":403,"message":"API has not been enabled"}}""", HttpStatusCode.Forbidden);
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        var (unused, unusedHandler) = Create("{}");
        // An empty key is refused as BadResponse before any request is sent.
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(new GoogleCloudTranslationProvider(""))).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// Trace: a 400 whose error code is 401 becomes Unauthorized, and a 503 with code 429 becomes
    /// RateLimited, so the JSON code wins over the status. An empty error on 429 and an HTML 504
    /// fall back to the status. A 400 INVALID_ARGUMENT stays BadResponse even though its message
    /// names the key, and empty translations or blank text are BadResponse too.
    /// </summary>
    [Theory]
    [InlineData(400, """{"error":{"code":400,"message":"API key not valid: g-key+1","status":"INVALID_ARGUMENT"}}""", TranslationFailureKind.BadResponse)]
    [InlineData(400, """{"error":{"code":401,"message":"unauthenticated"}}""", TranslationFailureKind.Unauthorized)]
    [InlineData(503, """{"error":{"code":429,"message":"quota for g-key+1"}}""", TranslationFailureKind.RateLimited)]
    [InlineData(429, """{"error":{}}""", TranslationFailureKind.RateLimited)]
    [InlineData(504, "<html/>", TranslationFailureKind.Timeout)]
    [InlineData(200, """{"data":{"translations":[]}}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"data":{"translations":[{"translatedText":" "}]}}""", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_the_key_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "Hello", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("g-key", error.Message);
        // <redacted> appears exactly when the reply echoed the key.
        Assert.Equal(body.Contains("g-key"), error.Message.Contains("<redacted>"));
    }
}
