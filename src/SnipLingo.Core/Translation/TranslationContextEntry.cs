namespace SnipLingo.Core.Translation;

/// <summary>
/// 可选让 AI 翻译模型参考的近文本上下文。源字段仅用于本次翻译提交，不属于配置持久化。
/// </summary>
/// <param name="SourceText">当前输入或选词上下文中的原文；需要调用方在发送前脱敏并限制大小。</param>
/// <param name="TranslatedText">该原文之前已有译文；需要调用方在发送前脱敏并限制大小。</param>
/// <param name="TargetLanguage">译文目标语言。</param>
public sealed record TranslationContextEntry(
    string SourceText,
    string TranslatedText,
    string TargetLanguage);
