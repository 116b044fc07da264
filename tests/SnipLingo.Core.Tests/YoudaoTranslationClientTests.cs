/*
 * Tests the Youdao translation client, which posts a form signed with SHA-256 over the app key, a
 * shortened form of the text, a salt, the Unix time and the secret. A frozen clock and a fixed
 * salt factory make the sign reproducible. The remaining tests cover result-based connection
 * checks and the mapping of errorCode values and HTTP statuses to failure kinds with credentials
 * redacted.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class YoudaoTranslationClientTests
{
    /// <summary>
    /// Its Unix time is 1709600523, the curtime value expected in the form.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 3, 5, 1, 2, 3, TimeSpan.Zero);
    /// <summary>
    /// The secret is padded with spaces, and the expected sign uses it trimmed.
    /// </summary>
    private static readonly YoudaoTranslationProvider Provider = new("yd-app", " yd-secret ");

    private static (YoudaoTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        // The salt factory always returns salt-1, which keeps both the salt field and the sign
        // fixed.
        return (new YoudaoTranslationClient(new HttpClient(handler), new FixedClock(Now), () => "salt-1"), handler);
    }

    [Theory]
    [InlineData("Hello", "Hello")]
    // Longer than 20 characters: the first 10, the length, then the last 10 are signed.
    [InlineData("abcdefghij-12345-klmnopqrst", "abcdefghij27klmnopqrst")]
    public async Task Translate_posts_a_v3_signed_form_and_reads_the_first_translation(string text, string signInput)
    {
        var (client, handler) = Create("""{"errorCode":"0","translation":["译文"],"l":"en2zh-CHS"}""");

        // zh-CN is sent as zh-CHS, with from set to auto.
        Assert.Equal("译文", await client.TranslateAsync(Provider, text, "zh-CN"));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://openapi.youdao.com/api", request.RequestUri!.AbsoluteUri);
        // The body is form-encoded, so it is parsed as a query string.
        var form = HttpUtility.ParseQueryString(body);
        Assert.Equal((text, "auto", "zh-CHS", "yd-app"), (form["q"], form["from"], form["to"], form["appKey"]));
        Assert.Equal(("salt-1", "v3", "1709600523"), (form["salt"], form["signType"], form["curtime"]));
        // The v3 sign is the lowercase hex SHA-256 of the app key, sign input, salt, curtime and
        // trimmed secret, joined with no separators in that order.
        var sign = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("yd-app" + signInput + "salt-1" + "1709600523" + "yd-secret")));
        Assert.Equal(sign, form["sign"]);
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, _) = Create("""{"errorCode":"0","translation":["Connection test"]}""");
        Assert.True((await ok.TestConnectionAsync(Provider)).IsSuccess);

        // errorCode 202 arrives with HTTP 200 and maps to Unauthorized.
        var (denied, _) = Create("""{"errorCode":"202"}""");
        var failed = await denied.TestConnectionAsync(Provider);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        var (unused, unusedHandler) = Create("{}");
        // A secret containing a newline fails locally as BadResponse, without a request.
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Provider with { AppSecret = "a\nb" })).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// A non-zero errorCode wins even when a translation is present, errorCode 0 with an empty list
    /// is still BadResponse, and non-JSON or empty-object bodies are BadResponse.
    /// </summary>
    [Theory]
    [InlineData(200, """{"errorCode":"108","errorMsg":"appKey yd-app with yd-secret"}""", TranslationFailureKind.Unauthorized)]
    [InlineData(200, """{"errorCode":"114"}""", TranslationFailureKind.RateLimited)]
    [InlineData(200, """{"errorCode":"411","translation":["x"]}""", TranslationFailureKind.BadResponse)]
    [InlineData(429, "", TranslationFailureKind.RateLimited)]
    [InlineData(502, "{}", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"errorCode":"0","translation":[]}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, "oops", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_credentials_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Provider, "你好", "en"));

        Assert.Equal(kind, error.FailureKind);
        // Checking the shared yd- prefix covers both the app key and the secret. Only the first
        // body contains it, so only that message shows the marker.
        Assert.DoesNotContain("yd-", error.Message);
        Assert.Equal(body.Contains("yd-"), error.Message.Contains("<redacted>"));
    }
}

file sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}
