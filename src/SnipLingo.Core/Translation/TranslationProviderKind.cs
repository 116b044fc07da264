namespace SnipLingo.Core.Translation;

/// <summary>
/// The configured translation service; stored in settings as a number, so the order is fixed.
/// </summary>
public enum TranslationProviderKind
{
    Auto = 0,
    TencentCloud,
    MicrosoftTranslator,
    BaiduGeneral,
    Aliyun,
    HuaweiCloud,
    Volcengine,
    NiuTrans,
    Youdao,
    Iflytek,
    GoogleCloud,
    Yandex,
    OpenAiCompatible
}
