/*
 * Tests the construction rules of TranslationRequest and the provider type check shared by the
 * translation clients. The constructor validates the text, target language and length limits,
 * normalises the optional parts and keeps the source text as given. The theory then calls each
 * client's untyped overloads with settings meant for another provider.
 */
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class TranslationRequestTests
{
    [Theory]
    [InlineData("")]
    [InlineData("   \n")]
    public void Rejects_blank_text(string text)
        => Assert.Throws<ArgumentException>(() => new TranslationRequest(text, "en"));

    [Fact]
    public void Rejects_text_and_instructions_over_their_limits()
    {
        // Exactly at the limit passes; one code unit more fails.
        _ = new TranslationRequest(new string('a', TranslationRequest.MaximumTextLength), "en",
            new string('b', TranslationRequest.MaximumInstructionsLength));
        // Length limits are inclusive and counted in UTF-16 code units, and each exception names
        // the offending parameter.
        var text = Assert.Throws<ArgumentOutOfRangeException>(
            () => new TranslationRequest(new string('a', TranslationRequest.MaximumTextLength + 1), "en"));
        Assert.Equal("text", text.ParamName);
        var instructions = Assert.Throws<ArgumentOutOfRangeException>(
            () => new TranslationRequest("hi", "en", new string('b', TranslationRequest.MaximumInstructionsLength + 1)));
        Assert.Equal("instructions", instructions.ParamName);
        // A whitespace-only target language is rejected as blank.
        Assert.Throws<ArgumentException>(() => new TranslationRequest("hi", " "));
    }

    [Fact]
    public void Normalises_language_instructions_and_context_but_keeps_text()
    {
        // The text keeps its surrounding spaces and newline, while the language is trimmed and
        // blank instructions and an empty context both become null.
        var blank = new TranslationRequest("  hi\n", " en ", "   ", []);
        Assert.Equal("  hi\n", blank.Text);
        Assert.Equal("en", blank.TargetLanguage);
        Assert.Null(blank.Instructions);
        Assert.Null(blank.Context);

        var context = new[] { new TranslationContextEntry("a", "b", "en") };
        var full = new TranslationRequest("机密原文", "en", " formal ", context);
        Assert.Equal("formal", full.Instructions);
        // The context array is kept by reference rather than copied.
        Assert.Same(context, full.Context);
        // The printed form carries lengths only, never the captured text.
        Assert.DoesNotContain("机密原文", full.ToString());
    }

    public static TheoryData<ITranslationClient> Clients()
    {
        // All eleven clients share one HttpClient whose handler answers {} to any request.
        var http = new HttpClient(FakeHttpMessageHandler.Json("{}"));
        return new TheoryData<ITranslationClient>(
            new TencentCloudTranslationClient(http),
            new MicrosoftTranslatorClient(http),
            new AliyunTranslationClient(http),
            new HuaweiTranslationClient(http),
            new VolcengineTranslationClient(http),
            new NiuTransTranslationClient(http),
            new YoudaoTranslationClient(http),
            new IflytekTranslationClient(http),
            new GoogleCloudTranslationClient(http),
            new YandexTranslationClient(http),
            new OpenAiTranslationClient(http));
    }

    [Theory]
    [MemberData(nameof(Clients))]
    public async Task Untyped_overloads_reject_another_provider_type(ITranslationClient client)
    {
        // Youdao settings suit none of these but Youdao's client; that one gets Yandex settings.
        TranslationProvider other = client.ProviderKind == TranslationProviderKind.Youdao
            ? new YandexTranslationProvider("key")
            : new YoudaoTranslationProvider("key", "secret");

        // TranslateAsync throws ArgumentException naming provider, whereas TestConnectionAsync
        // turns the same mismatch into a failed result of kind BadResponse with a non-blank
        // message.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => client.TranslateAsync(other, "hi", "en"));
        Assert.Equal("provider", error.ParamName);
        var result = await client.TestConnectionAsync(other);
        Assert.False(result.IsSuccess);
        Assert.Equal(TranslationFailureKind.BadResponse, result.FailureKind);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
    }
}
