using SnipLingo.Core.Models;
using SnipLingo.Models;

namespace SnipLingo.Services;

/// <summary>
/// The automatic target language, as the settings describe it (简体中文 → 英语，其他 → 简体中文):
/// Simplified Chinese text goes to English; everything else, Traditional Chinese included, goes to
/// Simplified Chinese.
/// </summary>
internal static class AutomaticTargetLanguageResolver
{
    // Common characters written differently in the two scripts, so each appears in one script only.
    private const string SimplifiedOnly = "这个们来时说国为会过对还发经学进开长问间见现样动东两从关头实点电话车门马鱼书无与业应该让认识语请读写听买卖钱数设软选择图显错误爱边总结给级红线";
    private const string TraditionalOnly = "這個們來時說國為會過對還發經學進開長問間見現樣動東兩從關頭實點電話車門馬魚書無與業應該讓認識語請讀寫聽買賣錢數設軟選擇圖顯錯誤愛邊總結給級紅線";

    public static TargetLanguage Resolve(OcrTextResult ocrResult)
    {
        var text = ocrResult.Text;
        var han = text.Count(IsHan);
        // The text is Chinese when Han characters make up at least half of its letters, so kana,
        // Hangul or Latin words around a few Han characters outweigh them.
        if (han == 0 || han * 2 < text.Count(char.IsLetter))
            return LanguageCatalog.Find("zh-CN");

        var simplified = text.Count(SimplifiedOnly.Contains);
        var traditional = text.Count(TraditionalOnly.Contains);
        // Text made only of characters both scripts share goes by the OCR language tag.
        var isTraditional = traditional != simplified
            ? traditional > simplified
            : ocrResult.LanguageTag.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
              ocrResult.LanguageTag is "zh-TW" or "zh-HK" or "zh-MO";
        return LanguageCatalog.Find(isTraditional ? "zh-CN" : "en");
    }

    private static bool IsHan(char c) =>
        c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF';
}
