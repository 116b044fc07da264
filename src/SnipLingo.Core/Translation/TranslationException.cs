/*
 * Classifies translation failures and supplies the shared HTTP helpers that provider clients use
 * to build them. A failure travels as a TranslationException carrying a TranslationFailureKind
 * and, when known, the upstream status code. ConnectionTestResult reports a probe outcome using
 * the same kinds. TranslationHttp reads response bodies under a byte cap, maps status codes to
 * failure kinds, replaces secrets in messages, and adds the client's user agent to requests.
 */
using System.Net;

namespace SnipLingo.Core.Translation;

public enum TranslationFailureKind
{
    /// <summary>
    /// None is the enum's default value, so an unset kind reads as no failure.
    /// </summary>
    None,
    Configuration,
    Network,
    Timeout,
    Unauthorized,
    RateLimited,
    BadResponse,
    Unsupported
}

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
        // This overload leaves StatusCode null. Two-argument calls such as the BadResponse factory
        // bind to the other constructor, because this one has no default for innerException.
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

/// <summary>
/// The optional fields default to null, so a success can be built from the flag alone.
/// </summary>
public sealed record ConnectionTestResult(
    bool IsSuccess,
    TranslationFailureKind? FailureKind = null,
    string? ErrorMessage = null,
    string? Note = null);

internal static class TranslationHttp
{
    internal const string ClientVersion = "0.1.0";
    /// <summary>
    /// 1024 * 1024 = 1048576 bytes.
    /// </summary>
    internal const int MaxResponseBytes = 1024 * 1024;

    internal static async Task<byte[]> ReadContentBytesAsync(
        HttpContent content,
        int maxResponseBytes,
        string servicePrefix,
        CancellationToken cancellationToken)
    {
        // A declared Content-Length over the cap fails before any byte is read. For example, a
        // declared 2000000 against 1048576 throws at once. A missing header skips this check and
        // leaves enforcement to the counting loop below.
        if (content.Headers.ContentLength is { } declared &&
            declared > maxResponseBytes)
        {
            throw ResponseTooLarge(servicePrefix);
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // The buffer is pre-sized to the declared length only when that length is positive and
        // within the cap. Otherwise the MemoryStream starts empty and grows as data arrives.
        var initialCapacity = content.Headers.ContentLength is > 0 and var length
            ? length <= maxResponseBytes ? (int)length : 0
            : 0;
        using var buffer = new MemoryStream(initialCapacity);
        var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            while (true)
            {
                var read = await stream
                    .ReadAsync(rented.AsMemory(), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                // The cap is checked before each chunk is written, so the buffer never exceeds
                // maxResponseBytes. This also catches a body longer than its declared length or
                // one with no length header.
                if (buffer.Length + read > maxResponseBytes)
                {
                    throw ResponseTooLarge(servicePrefix);
                }

                await buffer.WriteAsync(rented.AsMemory(0, read), cancellationToken)
                    .ConfigureAwait(false);
            }

            return buffer.ToArray();
        }
        finally
        {
            // Clearing the rented array on return keeps response bytes from lingering in the
            // shared pool.
            System.Buffers.ArrayPool<byte>.Shared.Return(rented, clearArray: true);
        }
    }

    internal static TranslationException ResponseTooLarge(string servicePrefix)
        => new(
            TranslationFailureKind.BadResponse,
            $"{servicePrefix}翻译服务返回的数据超过 1 MB，已停止读取。");

    internal static TranslationException InvalidJson(
        string servicePrefix,
        HttpStatusCode? statusCode = null,
        Exception? innerException = null)
        => new(
            TranslationFailureKind.BadResponse,
            $"{servicePrefix}翻译服务返回了无效的 JSON。",
            statusCode,
            innerException);

    internal static TranslationException InvalidResponse(
        string servicePrefix,
        HttpStatusCode statusCode)
        => new(
            TranslationFailureKind.BadResponse,
            $"{servicePrefix}翻译服务返回了无法识别的响应。",
            statusCode);

    /// <summary>
    /// Null or whitespace yields null. Otherwise the trimmed message has each non-empty secret
    /// replaced ordinally with a placeholder, and only then is it cut to 500 characters. Because
    /// replacement comes first, a secret straddling character 500 is still replaced.
    /// </summary>
    internal static string? Redact(string? message, params string?[] secrets)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        var result = message.Trim();
        foreach (var secret in secrets.Where(secret => !string.IsNullOrEmpty(secret)))
        {
            result = result.Replace(secret!, "<redacted>", StringComparison.Ordinal);
        }

        return result.Length > 500 ? result[..500] : result;
    }

    /// <summary>
    /// 401 and 403 map to Unauthorized, 429 to RateLimited, and 408 and 504 to Timeout. Every other
    /// code, and a null status, maps to BadResponse.
    /// </summary>
    internal static TranslationFailureKind MapStatusCode(HttpStatusCode? statusCode)
        => statusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                TranslationFailureKind.Unauthorized,
            HttpStatusCode.TooManyRequests =>
                TranslationFailureKind.RateLimited,
            HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout =>
                TranslationFailureKind.Timeout,
            _ =>
                TranslationFailureKind.BadResponse
        };

    /// <summary>
    /// ParseAdd appends a product token, SnipLingo/0.1.0 with the current constant, to any
    /// User-Agent values already on the request.
    /// </summary>
    internal static void SetUserAgent(HttpRequestMessage request)
        => request.Headers.UserAgent.ParseAdd($"SnipLingo/{ClientVersion}");
}
