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

/// <summary>
/// 翻译服务返回格式非预期或无法安全映射到设计失败类型时使用的异常。
/// </summary>
public sealed class TranslationException : Exception
{
    /// <summary>
    /// 使用指定说明创建表示响应无效的异常。
    /// </summary>
    public static TranslationException BadResponse(string message) =>
        new(TranslationFailureKind.BadResponse, message);

    /// <summary>
    /// 使用失败分类、用户可见消息以及可选的根因异常创建异常。
    /// </summary>
    /// <param name="failureKind">本次翻译失败的类型。</param>
    /// <param name="message">不含敏感信息的、可在用户界面展示的失败说明。</param>
    /// <param name="innerException">触发该失败的根因异常。</param>
    public TranslationException(
        TranslationFailureKind failureKind,
        string message,
        Exception? innerException)
        : base(message, innerException)
    {
        FailureKind = failureKind;
    }

    /// <summary>
    /// 使用 HTTP 状态码映射所得的失败分类以及可选根因异常创建异常。
    /// </summary>
    /// <param name="failureKind">本次翻译失败的类型。</param>
    /// <param name="message">不含敏感信息的、可在用户界面展示的失败说明。</param>
    /// <param name="statusCode">当可用时，翻译请求返回的 HTTP 状态码。</param>
    /// <param name="innerException">触发该失败的根因异常。</param>
    public TranslationException(
        TranslationFailureKind failureKind,
        string message,
        System.Net.HttpStatusCode? statusCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        FailureKind = failureKind;
        StatusCode = statusCode;
    }

    /// <summary>
    /// 获取本次翻译失败的类型。
    /// </summary>
    public TranslationFailureKind FailureKind { get; }

    /// <summary>
    /// 当可用时，获取翻译请求返回的上游 HTTP 状态码。
    /// </summary>
    public System.Net.HttpStatusCode? StatusCode { get; }
}
