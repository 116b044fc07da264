/*
 * Maps each TranslationProviderKind to the text the user interface shows for it: a full display
 * name, a short label and an optional description. It also lists which kinds the dropdown offers
 * and in what order. The lookups are plain switches with no shared state. A kind without an arm
 * falls back to its enum name, or to an empty string for descriptions.
 */
namespace SnipLingo.Core.Translation;

public static class TranslationProviderMetadata
{
    public static string DisplayName(TranslationProviderKind kind)
        => kind switch
        {
            TranslationProviderKind.Auto => "自动（推荐）",
            TranslationProviderKind.TencentCloud => "腾讯云机器翻译",
            TranslationProviderKind.MicrosoftTranslator => "Microsoft Translator",
            TranslationProviderKind.BaiduGeneral => "百度通用文本翻译",
            TranslationProviderKind.Aliyun => "阿里云机器翻译",
            TranslationProviderKind.HuaweiCloud => "华为云机器翻译",
            TranslationProviderKind.Volcengine => "火山引擎机器翻译",
            TranslationProviderKind.NiuTrans => "小牛翻译",
            TranslationProviderKind.Youdao => "有道翻译",
            TranslationProviderKind.Iflytek => "讯飞机器翻译",
            TranslationProviderKind.GoogleCloud => "Google Cloud 翻译",
            TranslationProviderKind.Yandex => "Yandex Translate",
            TranslationProviderKind.OpenAiCompatible => "大模型 / OpenAI 兼容",
            _ => kind.ToString()
        };

    /// <summary>
    /// Covers the same kinds as DisplayName. A kind missing here shows its enum name instead of a
    /// short label.
    /// </summary>
    public static string ShortName(TranslationProviderKind kind)
        => kind switch
        {
            TranslationProviderKind.Auto => "自动",
            TranslationProviderKind.TencentCloud => "腾讯云",
            TranslationProviderKind.MicrosoftTranslator => "微软翻译",
            TranslationProviderKind.BaiduGeneral => "百度",
            TranslationProviderKind.Aliyun => "阿里云",
            TranslationProviderKind.HuaweiCloud => "华为云",
            TranslationProviderKind.Volcengine => "火山引擎",
            TranslationProviderKind.NiuTrans => "小牛翻译",
            TranslationProviderKind.Youdao => "有道",
            TranslationProviderKind.Iflytek => "讯飞",
            TranslationProviderKind.GoogleCloud => "Google",
            TranslationProviderKind.Yandex => "Yandex",
            TranslationProviderKind.OpenAiCompatible => "AI 翻译",
            _ => kind.ToString()
        };

    /// <summary>
    /// Only some kinds have text. The rest return an empty string, including one kind that is
    /// listed with an explicit arm, so empty means no description.
    /// </summary>
    public static string Description(TranslationProviderKind kind)
        => kind switch
        {
            TranslationProviderKind.Auto =>
                "优先使用你已配置的翻译服务；如果没有配置任何服务，自动使用软件自带的官方额度。",
            TranslationProviderKind.TencentCloud =>
                "使用你自己的腾讯云密钥直连翻译。",
            TranslationProviderKind.MicrosoftTranslator =>
                string.Empty,
            TranslationProviderKind.BaiduGeneral =>
                "使用你自己的百度翻译账号凭据直连翻译。",
            TranslationProviderKind.NiuTrans =>
                "使用你自己的小牛翻译 APPID 与 API-KEY 直连；未填写时回退软件自带的小牛官方额度。",
            TranslationProviderKind.OpenAiCompatible =>
                "使用你自己配置的大模型 / OpenAI 兼容接口；未配置时回退软件自带的 AI 额度。",
            _ =>
                string.Empty
        };

    /// <summary>
    /// Five kinds, with Auto first. Kinds that have names above but are absent here are not offered
    /// in this dropdown.
    /// </summary>
    public static IReadOnlyList<TranslationProviderKind> DropdownOrder { get; } =
    [
        TranslationProviderKind.Auto,
        TranslationProviderKind.TencentCloud,
        TranslationProviderKind.BaiduGeneral,
        TranslationProviderKind.NiuTrans,
        TranslationProviderKind.OpenAiCompatible
    ];
}
