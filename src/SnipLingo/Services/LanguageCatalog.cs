/*
 * Holds the fixed target-language lists and picks a language in three ways: from a code, from the
 * installed UI culture, or as a reordered list with recent choices first. The short list forms the
 * head of the complete one. Its first entry, zh-CN, is therefore what Find and SystemDefault
 * return when nothing matches.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using SnipLingo.Core.Models;

namespace SnipLingo.Services;

/// <summary>Friendly target-language choices; the first item is the safe fallback.</summary>
internal static class LanguageCatalog
{
    public static IReadOnlyList<TargetLanguage> Tencent { get; } = new ReadOnlyCollection<TargetLanguage>(
    [
        new("zh-CN", "简体中文"),
        new("zh-TW", "繁體中文"),
        new("en", "英语"),
        new("ja", "日语"),
        new("ko", "韩语"),
        new("fr", "法语"),
        new("it", "意大利语"),
        new("de", "德语"),
        new("es", "西班牙语"),
        new("tr", "土耳其语"),
        new("ru", "俄语"),
        new("pt", "葡萄牙语"),
        new("vi", "越南语"),
        new("id", "印尼语"),
        new("ms", "马来语"),
        new("th", "泰语")
    ]);

    /// <summary>
    /// Tencent's entries come first, so Complete[0] is zh-CN and both lists share the same leading
    /// order. ToArray materializes the concatenation once, so the read-only wrapper does not re-run
    /// it.
    /// </summary>
    public static IReadOnlyList<TargetLanguage> Complete { get; } = new ReadOnlyCollection<TargetLanguage>(Tencent
        .Concat(
        [
            new("af", "南非荷兰语"),
            new("am", "阿姆哈拉语"),
            new("ar", "阿拉伯语"),
            new("az", "阿塞拜疆语"),
            new("be", "白俄罗斯语"),
            new("bg", "保加利亚语"),
            new("bn", "孟加拉语"),
            new("bs", "波斯尼亚语"),
            new("ca", "加泰罗尼亚语"),
            new("ceb", "宿务语"),
            new("cs", "捷克语"),
            new("cy", "威尔士语"),
            new("da", "丹麦语"),
            new("el", "希腊语"),
            new("eo", "世界语"),
            new("et", "爱沙尼亚语"),
            new("eu", "巴斯克语"),
            new("fa", "波斯语"),
            new("fi", "芬兰语"),
            new("fil", "菲律宾语"),
            new("ga", "爱尔兰语"),
            new("gd", "苏格兰盖尔语"),
            new("gl", "加利西亚语"),
            new("gu", "古吉拉特语"),
            new("ha", "豪萨语"),
            new("haw", "夏威夷语"),
            new("he", "希伯来语"),
            new("hi", "印地语"),
            new("hr", "克罗地亚语"),
            new("ht", "海地克里奥尔语"),
            new("hu", "匈牙利语"),
            new("hy", "亚美尼亚语"),
            new("is", "冰岛语"),
            new("ig", "伊博语"),
            new("ka", "格鲁吉亚语"),
            new("kk", "哈萨克语"),
            new("km", "高棉语"),
            new("kn", "卡纳达语"),
            new("ku", "库尔德语"),
            new("ky", "吉尔吉斯语"),
            new("la", "拉丁语"),
            new("lb", "卢森堡语"),
            new("lo", "老挝语"),
            new("lt", "立陶宛语"),
            new("lv", "拉脱维亚语"),
            new("mg", "马达加斯加语"),
            new("mi", "毛利语"),
            new("mk", "马其顿语"),
            new("ml", "马拉雅拉姆语"),
            new("mn", "蒙古语"),
            new("mr", "马拉地语"),
            new("mt", "马耳他语"),
            new("my", "缅甸语"),
            new("ne", "尼泊尔语"),
            new("nl", "荷兰语"),
            new("no", "挪威语"),
            new("ny", "齐切瓦语"),
            new("or", "奥里亚语"),
            new("pa", "旁遮普语"),
            new("pl", "波兰语"),
            new("ps", "普什图语"),
            new("ro", "罗马尼亚语"),
            new("rw", "卢旺达语"),
            new("si", "僧伽罗语"),
            new("sk", "斯洛伐克语"),
            new("sl", "斯洛文尼亚语"),
            new("sm", "萨摩亚语"),
            new("sn", "绍纳语"),
            new("so", "索马里语"),
            new("sq", "阿尔巴尼亚语"),
            new("sr", "塞尔维亚语"),
            new("st", "塞索托语"),
            new("su", "巽他语"),
            new("sv", "瑞典语"),
            new("sw", "斯瓦希里语"),
            new("ta", "泰米尔语"),
            new("te", "泰卢固语"),
            new("tg", "塔吉克语"),
            new("tk", "土库曼语"),
            new("tl", "他加禄语"),
            new("tt", "鞑靼语"),
            new("ug", "维吾尔语"),
            new("uk", "乌克兰语"),
            new("ur", "乌尔都语"),
            new("uz", "乌兹别克语"),
            new("xh", "科萨语"),
            new("yi", "意第绪语"),
            new("yo", "约鲁巴语"),
            new("zu", "祖鲁语")
        ]).ToArray());

    /// <summary>Tencent is OCR/domestic priority only; the target list keeps its broader range.</summary>
    public static IReadOnlyList<TargetLanguage> All => Complete;

    /// <summary>
    /// Matches Code case-insensitively; for example, "JA" returns the Japanese entry. An unknown
    /// code, an empty code or null yields Complete[0].
    /// </summary>
    public static TargetLanguage Find(string code) =>
        Complete.FirstOrDefault(language => language.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
        ?? Complete[0];

    /// <summary>
    /// Uses InstalledUICulture, the language the OS was installed with, not the current user's UI
    /// language.
    /// </summary>
    public static TargetLanguage SystemDefault()
    {
        string uiCulture = CultureInfo.InstalledUICulture.Name;
        // Chinese cultures are split by script or region. Names containing Hant or ending in -TW,
        // -HK or -MO map to zh-TW; others, such as zh-SG or plain zh, map to zh-CN.
        if (uiCulture.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return Find(uiCulture.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                        uiCulture.EndsWith("-TW", StringComparison.OrdinalIgnoreCase) ||
                        uiCulture.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) ||
                        uiCulture.EndsWith("-MO", StringComparison.OrdinalIgnoreCase)
                ? "zh-TW"
                : "zh-CN");
        }

        // Other cultures match on the two-letter ISO code; for example, en-US gives "en" and de-AT
        // gives "de". A code not in Complete falls back to zh-CN.
        string languageCode = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        return Complete.FirstOrDefault(language => language.Code.Equals(languageCode, StringComparison.OrdinalIgnoreCase))
               ?? Complete[0];
    }

    /// <summary>
    /// Orders the list as recent choices first, then the current language, then the rest of the
    /// base list. Only the first occurrence of each code is kept, compared case-insensitively.
    /// Recent entries whose code is not in the base list are dropped.
    /// </summary>
    public static IReadOnlyList<TargetLanguage> WithRecent(
        IReadOnlyList<TargetLanguage> recent,
        string currentCode,
        IReadOnlyList<TargetLanguage>? baseLanguages = null)
    {
        IReadOnlyList<TargetLanguage> source = baseLanguages ?? All;
        var baseCodes = source.Select(language => language.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<TargetLanguage>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A currentCode that matches nothing becomes the base list's first entry. The base list
        // must therefore be non-empty, because source[0] is read in that case.
        TargetLanguage current = source.FirstOrDefault(language =>
            language.Code.Equals(currentCode, StringComparison.OrdinalIgnoreCase)) ?? source[0];
        // Example with the default base: recent [ja, xx, en] and current fr give ja, en, fr,
        // zh-CN, zh-TW, ko and so on. Here xx is filtered out, and the later ja, en and fr are
        // skipped as already seen. The recent items kept are the instances from recent, not those
        // from the base list.
        foreach (TargetLanguage language in recent.Where(language => baseCodes.Contains(language.Code))
                     .Append(current)
                     .Concat(source))
        {
            if (seen.Add(language.Code))
            {
                ordered.Add(language);
            }
        }

        return ordered;
    }
}
