/*
 * Tests the Baidu general translation client against a fake HTTP handler that records each
 * request. The client posts a form signed with an MD5 of app id, text, salt and secret key. The
 * salt comes from an injected factory, so the test can recompute the signature. Target codes are
 * mapped to the service's own codes, and error codes map to failure kinds with the secret redacted
 * from messages. Connection tests return results instead of throwing, and blank credentials or a
 * provider of another type are refused before any request is sent.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class BaiduGeneralTranslationClientTests
{
    /// <summary>
    /// A fixed salt keeps the sign reproducible; with a varying salt, expectedSign could not be
    /// computed here.
    /// </summary>
    private const string Salt = "1435660288";
    /// <summary>
    /// The app id is padded so the test can check that it is trimmed before signing.
    /// </summary>
    private static readonly BaiduGeneralTranslationProvider Provider = new(" 2015063000000001 ", "12345678");

    private static BaiduGeneralTranslationClient Client(FakeHttpMessageHandler handler)
        => new(new HttpClient(handler), () => Salt);

    /// <summary>
    /// Parses a URL-encoded form body: it splits on &amp; and =, turns + into spaces, then
    /// unescapes percent codes. The + replacement runs first so that an escaped plus (%2B) still
    /// comes out as a literal plus.
    /// </summary>
    private static Dictionary<string, string> Form(string body)
        => body.Split('&').Select(pair => pair.Split('='))
            .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));

    [Fact]
    public async Task Translates_with_signed_form_and_joins_lines()
    {
        var handler = FakeHttpMessageHandler.Json("""
            {"from":"zh","to":"jp","trans_result":[{"src":"你好","dst":"こんにちは"},{"src":"世界","dst":"世界です"}]}
            """);
        ITranslationClient client = Client(handler);

        // ja is passed in and must be sent as jp, the service's own code.
        var result = await client.TranslateAsync(Provider, "你好\n世界", "ja");

        // The two trans_result entries, one per source line, are joined with \n to rebuild the
        // original line layout.
        Assert.Equal("こんにちは\n世界です", result);
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://fanyi-api.baidu.com/api/trans/vip/translate", request.RequestUri!.ToString());
        var form = Form(body);
        Assert.Equal("你好\n世界", form["q"]);
        Assert.Equal("auto", form["from"]);
        Assert.Equal("jp", form["to"]);
        // The app id is trimmed before it is signed and sent; the secret key is never posted.
        Assert.Equal("2015063000000001", form["appid"]);
        Assert.Equal(Salt, form["salt"]);
        // The sign is the lower-case hex MD5 of the UTF-8 bytes of appid + q + salt + secret key,
        // where q is the raw text rather than its form-encoded form.
        var expectedSign = Convert.ToHexString(MD5.HashData(
            Encoding.UTF8.GetBytes("2015063000000001" + "你好\n世界" + Salt + "12345678"))).ToLowerInvariant();
        Assert.Equal(expectedSign, form["sign"]);
        Assert.DoesNotContain("12345678", body);
    }

    [Theory]
    [InlineData("zh-TW", "cht")]
    [InlineData("ko", "kor")]
    [InlineData("sv", "swe")]
    [InlineData("en", "en")]
    public async Task Maps_target_language_to_service_code(string target, string expected)
    {
        var handler = FakeHttpMessageHandler.Json("""{"trans_result":[{"src":"a","dst":"b"}]}""");

        await Client(handler).TranslateAsync(Provider, "a", target);

        Assert.Equal(expected, Form(Assert.Single(handler.Requests).Body)["to"]);
    }

    /// <summary>
    /// Each service error code selects a failure kind; 58001 shows a code that ends up as
    /// BadResponse.
    /// </summary>
    [Theory]
    [InlineData("54001", TranslationFailureKind.Unauthorized)]
    [InlineData("52003", TranslationFailureKind.Unauthorized)]
    [InlineData("54003", TranslationFailureKind.RateLimited)]
    [InlineData("54004", TranslationFailureKind.RateLimited)]
    [InlineData("52001", TranslationFailureKind.Timeout)]
    [InlineData("58001", TranslationFailureKind.BadResponse)]
    public async Task Maps_error_reply_and_redacts_secret(string code, TranslationFailureKind expected)
    {
        // The error message embeds the secret key so the test can check that it is replaced by
        // <redacted> while the code stays readable.
        var handler = FakeHttpMessageHandler.Json(
            $$"""{"error_code":"{{code}}","error_msg":"bad sign for key 12345678"}""");

        var exception = await Assert.ThrowsAsync<TranslationException>(
            () => Client(handler).TranslateAsync(Provider, "hello", "zh-CN"));

        Assert.Equal(expected, exception.FailureKind);
        Assert.Contains(code, exception.Message);
        Assert.DoesNotContain("12345678", exception.Message);
        Assert.Contains("<redacted>", exception.Message);
    }

    [Fact]
    public async Task Connection_test_reports_success_and_failure()
    {
        var ok = await Client(FakeHttpMessageHandler.Json("""{"trans_result":[{"src":"连接测试","dst":"Connection test"}]}"""))
            .TestConnectionAsync(Provider);
        Assert.True(ok.IsSuccess);

        var denied = await Client(FakeHttpMessageHandler.Json("""{"error_code":"52003","error_msg":"UNAUTHORIZED USER"}"""))
            .TestConnectionAsync(Provider);
        Assert.False(denied.IsSuccess);
        Assert.Equal(TranslationFailureKind.Unauthorized, denied.FailureKind);

        // An HTTP 500 reply with no service error code counts as BadResponse.
        var serverError = await Client(FakeHttpMessageHandler.Json("{}", HttpStatusCode.InternalServerError))
            .TestConnectionAsync(Provider);
        Assert.False(serverError.IsSuccess);
        Assert.Equal(TranslationFailureKind.BadResponse, serverError.FailureKind);

        // Blank credentials fail before any request is sent.
        var handler = FakeHttpMessageHandler.Json("{}");
        var blank = await Client(handler).TestConnectionAsync(Provider with { SecretKey = " " });
        Assert.False(blank.IsSuccess);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task Untyped_overloads_reject_another_provider()
    {
        var handler = FakeHttpMessageHandler.Json("{}");
        ITranslationClient client = Client(handler);
        // A provider of another type, passed through the ITranslationClient interface.
        TranslationProvider other = new YoudaoTranslationProvider("key", "secret");

        // TranslateAsync throws for the wrong provider type, while TestConnectionAsync reports
        // BadResponse instead; neither sends a request.
        await Assert.ThrowsAsync<ArgumentException>(
            () => client.TranslateAsync(other, new TranslationRequest("hello", "en")));
        var result = await client.TestConnectionAsync(other);

        Assert.False(result.IsSuccess);
        Assert.Equal(TranslationFailureKind.BadResponse, result.FailureKind);
        Assert.Empty(handler.Requests);
    }
}
