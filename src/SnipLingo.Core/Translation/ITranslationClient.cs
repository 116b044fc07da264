/*
 * Defines the checked input for a translation call and the contract each translation backend
 * implements. A TranslationRequest validates and normalizes its arguments in the constructor, so
 * any instance holds non-blank text of at most 10000 characters, a trimmed non-blank target
 * language, instructions that are null or trimmed, and context that is null or non-empty.
 * ITranslationClient turns a provider configuration plus such a request into translated text,
 * offers a shortcut overload that builds the request itself, and separately probes connectivity.
 */
namespace SnipLingo.Core.Translation;

public sealed record TranslationRequest
{
    public const int MaximumTextLength = 10000;
    public const int MaximumInstructionsLength = 500;

    public TranslationRequest(
        string text,
        string targetLanguage,
        string? instructions = null,
        IReadOnlyList<TranslationContextEntry>? context = null)
    {
        // Whitespace-only text is rejected, but accepted text is stored untrimmed, so its
        // surrounding spacing is passed on as given.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("待翻译文字不能为空。", nameof(text));
        }

        if (text.Length > MaximumTextLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(text),
                text.Length,
                $"待翻译文字不能超过 {MaximumTextLength} 个字符。");
        }

        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            throw new ArgumentException("目标语言不能为空。", nameof(targetLanguage));
        }

        // The limit applies before trimming, so 498 characters followed by three spaces is
        // rejected. Null passes because the null-conditional comparison yields false.
        if (instructions?.Length > MaximumInstructionsLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(instructions),
                instructions.Length,
                $"翻译要求不能超过 {MaximumInstructionsLength} 个字符。");
        }

        Text = text;
        TargetLanguage = targetLanguage.Trim();
        Instructions = string.IsNullOrWhiteSpace(instructions)
            ? null
            : instructions.Trim();
        // An empty list is stored as null, so a null check alone tells whether any context entries
        // exist.
        Context = context is { Count: > 0 } ? context : null;
    }

    public string Text { get; }
    public string TargetLanguage { get; }
    public string? Instructions { get; }
    public IReadOnlyList<TranslationContextEntry>? Context { get; }

    /// <summary>
    /// Text and instructions appear only as lengths, while the target language is shown verbatim.
    /// </summary>
    public override string ToString()
        => $"{nameof(TranslationRequest)} {{ TextLength = {Text.Length}, " +
           $"TargetLanguage = {TargetLanguage}, " +
           $"InstructionsLength = {Instructions?.Length ?? 0}, " +
           $"ContextCount = {Context?.Count ?? 0} }}";
}

/// <summary>
/// 调用已配置翻译渠道的文本翻译接口。
/// </summary>
public interface ITranslationClient
{
    /// <summary>
    /// 获取该客户端支持的翻译渠道。
    /// </summary>
    TranslationProviderKind ProviderKind { get; }

    /// <summary>
    /// 将文本从源语言翻译为指定目标语言。
    /// </summary>
    /// <param name="provider">已校验的翻译渠道配置。</param>
    /// <param name="request">要翻译的源文本、目标语言以及可选术语提示。</param>
    /// <param name="cancellationToken">用于取消翻译请求的令牌。</param>
    /// <returns>来自翻译渠道的目标文本。</returns>
    Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This default method is not async, so an invalid text or target language makes the
    /// TranslationRequest constructor throw directly from the call, not through the returned task.
    /// </summary>
    Task<string> TranslateAsync(
        TranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default)
        => TranslateAsync(
            provider,
            new TranslationRequest(text, targetLanguage),
            cancellationToken);

    /// <summary>
    /// 使用固定无害文本验证翻译渠道是否能连通且通过鉴权。
    /// </summary>
    /// <param name="provider">已校验的翻译渠道配置。</param>
    /// <param name="cancellationToken">用于取消测试请求的令牌。</param>
    /// <returns>不包含敏感信息的不可变连接结果。</returns>
    Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default);
}
