/*
 * Covers two rules: which target-language list each translation provider kind offers, and which
 * target AutomaticTargetLanguageResolver picks for an OCR result.
 */
using SnipLingo.Core.Translation;
using SnipLingo.Models;
using SnipLingo.Services;

namespace SnipLingo.Tests;

public sealed class TargetLanguageRulesTests
{
    [Fact]
    public void TencentOffersItsOwnListWithoutNoteAndEveryOtherKindTheCompleteList()
    {
        // Only Tencent Cloud gets its own list with no support note; the loop checks that every
        // other enum value gets the complete list and a note.
        Assert.Equal(LanguageCatalog.Tencent, TranslationProviderLanguageSupport.For(TranslationProviderKind.TencentCloud));
        Assert.False(TranslationProviderLanguageSupport.SupportNoteNeeded(TranslationProviderKind.TencentCloud));
        foreach (var kind in Enum.GetValues<TranslationProviderKind>().Where(other => other != TranslationProviderKind.TencentCloud))
        {
            Assert.Equal(LanguageCatalog.Complete, TranslationProviderLanguageSupport.For(kind));
            Assert.True(TranslationProviderLanguageSupport.SupportNoteNeeded(kind));
        }
    }

    /// <summary>
    /// Both the tag and the script count. "中文" goes to en under zh-Hans-CN but to zh-CN under
    /// zh-Hant-TW, and Traditional text goes to zh-CN even when tagged zh-Hans. Mixed
    /// English-Chinese text tagged und, and empty text, also go to zh-CN.
    /// </summary>
    [Theory]
    [InlineData("这是一段简体中文文本。", "zh-Hans", "en")]
    [InlineData("這是一段繁體中文文字。", "zh-Hans", "zh-CN")]
    [InlineData("中文", "zh-Hans-CN", "en")]
    [InlineData("中文", "zh-Hant-TW", "zh-CN")]
    [InlineData("Translate any text on your screen.", "en-US", "zh-CN")]
    [InlineData("これは日本語のテキストです", "ja", "zh-CN")]
    [InlineData("안녕하세요", "ko", "zh-CN")]
    [InlineData("Use the API 设置 to 开始", "und", "zh-CN")]
    [InlineData("", "und", "zh-CN")]
    public void SimplifiedChineseGoesToEnglishAndEverythingElseToSimplifiedChinese(string text, string languageTag, string expected)
    {
        var ocrResult = new OcrTextResult(text, languageTag, false, []);

        Assert.Equal(expected, AutomaticTargetLanguageResolver.Resolve(ocrResult).Code);
    }
}
