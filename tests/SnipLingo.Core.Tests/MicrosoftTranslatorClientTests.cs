/*
 * Checks the client for the key-authenticated translation endpoint: what its POST carries, how
 * blank settings are handled, and how replies become text or failure kinds. Create pairs the
 * client with an HTTP handler that answers with a given body and status and keeps what it received
 * for inspection.
 */
using System.Net;
using System.Text.Json;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class MicrosoftTranslatorClientTests
{
    /// <summary>
    /// The key is padded with spaces, and the header that goes out holds it trimmed.
    /// </summary>
    private static readonly MicrosoftTranslatorProvider Provider = new(" ms-key ", "eastasia");

    private static (MicrosoftTranslatorClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new MicrosoftTranslatorClient(new HttpClient(handler)), handler);
    }

    /// <summary>
    /// A whitespace-only region means no region header at all, not an empty one.
    /// </summary>
    [Theory]
    [InlineData("eastasia", "eastasia")]
    [InlineData(" ", null)]
    public async Task Translate_posts_the_text_with_key_headers_and_reads_the_first_translation(string region, string? sentRegion)
    {
        var (client, handler) = Create("""[{"translations":[{"text":"你好","to":"zh-Hans"}]}]""");

        // The target name "Chinese" becomes zh-Hans in the query, and the result is the first
        // translation of the first array item.
        Assert.Equal("你好", await client.TranslateAsync(Provider with { Region = region }, "Hello", "Chinese"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://api.cognitive.microsofttranslator.com/translate?api-version=3.0&to=zh-Hans", request.RequestUri!.AbsoluteUri);
        Assert.Equal("ms-key", Assert.Single(request.Headers.GetValues("Ocp-Apim-Subscription-Key")));
        Assert.Equal(sentRegion, request.Headers.TryGetValues("Ocp-Apim-Subscription-Region", out var values) ? Assert.Single(values) : null);
        // The body is a JSON array of objects whose property is spelled Text.
        Assert.Equal("Hello", JsonDocument.Parse(body).RootElement[0].GetProperty("Text").GetString());
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, okHandler) = Create("""[{"translations":[{"text":"连接测试"}]}]""");
        Assert.True((await ok.TestConnectionAsync(Provider)).IsSuccess);
        // The connection test translates into zh-Hans.
        Assert.EndsWith("to=zh-Hans", Assert.Single(okHandler.Requests).Request.RequestUri!.Query);

        var (denied, _) = Create("""{"error":{"code":401000,"message":"bad key"}}""", HttpStatusCode.Unauthorized);
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        var (unused, unusedHandler) = Create("[]");
        // An empty key fails before sending, so nothing reaches the handler.
        var invalid = await unused.TestConnectionAsync(Provider with { SubscriptionKey = "" });
        Assert.Equal((false, TranslationFailureKind.BadResponse), (invalid.IsSuccess, invalid.FailureKind));
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// Both 401 and 403 map to Unauthorized, 429 maps to RateLimited and 408 maps to Timeout. An
    /// HTML 500, an empty array, empty text and cut-off JSON all give BadResponse.
    /// </summary>
    [Theory]
    [InlineData(401, """{"error":{"code":401000,"message":"key ms-key is invalid"}}""", TranslationFailureKind.Unauthorized)]
    [InlineData(403, """{"message":"quota for ms-key gone"}""", TranslationFailureKind.Unauthorized)]
    [InlineData(429, "", TranslationFailureKind.RateLimited)]
    [InlineData(408, "", TranslationFailureKind.Timeout)]
    [InlineData(500, "<html>oops</html>", TranslationFailureKind.BadResponse)]
    [InlineData(200, "[]", TranslationFailureKind.BadResponse)]
    [InlineData(200, """[{"translations":[{"text":""}]}]""", TranslationFailureKind.BadResponse)]
    [InlineData(200, "{", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_the_key_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "Hello", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("ms-key", error.Message);
        // The HTML body is left out of the message, while error text that contains the key is
        // quoted with the key replaced.
        Assert.DoesNotContain("oops", error.Message);
        Assert.Equal(body.Contains("ms-key"), error.Message.Contains("<redacted>"));
    }
}
