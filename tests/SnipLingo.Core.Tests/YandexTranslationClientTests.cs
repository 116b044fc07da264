/*
 * Tests the Yandex translation client, which posts a JSON body of texts and a target language code
 * with an Api-Key authorization header. A fake handler supplies the replies, and the tests check
 * the request sent, the connection test's result-based reporting, and how statuses and bodies map
 * to failure kinds with the key redacted.
 */
using System.Net;
using System.Text.Json;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class YandexTranslationClientTests
{
    /// <summary>
    /// The key is padded with spaces, but the header expected below carries it trimmed.
    /// </summary>
    private static readonly YandexTranslationProvider Provider = new(" ya-key ");

    private static (YandexTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new YandexTranslationClient(new HttpClient(handler)), handler);
    }

    [Fact]
    public async Task Translate_posts_texts_with_an_Api_Key_header_and_reads_the_first_translation()
    {
        var (client, handler) = Create("""{"translations":[{"text":"Привет","detectedLanguageCode":"en"}]}""");

        // Russian is a language name and is sent as the code ru.
        Assert.Equal("Привет", await client.TranslateAsync(Provider, "Hello", "Russian"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://translate.api.cloud.yandex.net/translate/v2/translate", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Api-Key ya-key", request.Headers.GetValues("Authorization").Single());
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("Hello", json.GetProperty("texts")[0].GetString());
        Assert.Equal("ru", json.GetProperty("targetLanguageCode").GetString());
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, _) = Create("""{"translations":[{"text":"连接测试"}]}""");
        Assert.True((await ok.TestConnectionAsync(Provider)).IsSuccess);

        // Status 401 with code 16 maps to Unauthorized.
        var (denied, _) = Create("""{"code":16,"message":"Unknown api key"}""", HttpStatusCode.Unauthorized);
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        var (unused, unusedHandler) = Create("{}");
        // A whitespace-only key is rejected before anything is sent.
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(new YandexTranslationProvider(" "))).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// The error code may be a number or a string without breaking parsing. A 403 with an empty
    /// message maps to Unauthorized, a 500 with an empty body to BadResponse rather than Timeout,
    /// and an empty list or blank text to BadResponse.
    /// </summary>
    [Theory]
    [InlineData(401, """{"code":16,"message":"Unknown api key 'ya-key'"}""", TranslationFailureKind.Unauthorized)]
    [InlineData(429, """{"code":8,"message":"limit"}""", TranslationFailureKind.RateLimited)]
    [InlineData(400, """{"code":"3","message":"unsupported language for ya-key"}""", TranslationFailureKind.BadResponse)]
    [InlineData(403, """{"message":""}""", TranslationFailureKind.Unauthorized)]
    [InlineData(500, "", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"translations":[]}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"translations":[{"text":""}]}""", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_the_key_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "Hello", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("ya-key", error.Message);
        // The key appears only in bodies one and three, and those are the messages that must show
        // the marker.
        Assert.Equal(body.Contains("ya-key"), error.Message.Contains("<redacted>"));
    }
}
