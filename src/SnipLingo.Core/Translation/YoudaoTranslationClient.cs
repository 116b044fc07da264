/*
 * Translates text through the Youdao HTTP API behind the ITranslationClient interface. The
 * provider-typed entry points validate and trim the app key and secret. TranslateCoreAsync then
 * splits the text with a 2000-character limit, sends each non-blank chunk through SendChunkAsync
 * and joins the results under one shared 20-second timeout and a 40,000-character output cap.
 * SendChunkAsync signs each request with a salt and a Unix timestamp, reads a size-capped body,
 * and turns HTTP or service error codes into TranslationException with a failure kind. Connection
 * tests reuse the translate path and report failures as results instead of exceptions.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SnipLingo.Core.Translation;

public sealed class YoudaoTranslationClient : ITranslationClient
{
    private static readonly Uri Endpoint = new("https://openapi.youdao.com/api");
    /// <summary>
    /// One budget for the whole TranslateCoreAsync call across all chunks, not a per-chunk limit.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Passed to TranslationTextSplitter as the chunk size for each request's q field.
    /// </summary>
    private const int MaxRequestCharacters = 2000;
    /// <summary>
    /// Cap on the joined translation, checked before each chunk is appended.
    /// </summary>
    private const int MaxOutputCharacters = 40_000;
    /// <summary>
    /// Body size limit (1 MiB) handed to TranslationHttp.ReadContentBytesAsync for each response.
    /// </summary>
    private const int MaxResponseBytes = 1024 * 1024;

    private readonly HttpClient _httpClient;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Injectable together with _timeProvider so tests can fix salt and curtime and get a
    /// reproducible sign.
    /// </summary>
    private readonly Func<string> _saltFactory;

    public YoudaoTranslationClient(
        HttpClient httpClient,
        TimeProvider? timeProvider = null,
        Func<string>? saltFactory = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _saltFactory = saltFactory ?? CreateSalt;
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.Youdao;

    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // A provider of the wrong type throws here, while the matching TestConnectionAsync
        // overload returns a failed result instead.
        if (provider is not YoudaoTranslationProvider youdaoProvider)
        {
            throw new ArgumentException("有道客户端需要有道智云翻译配置。", nameof(provider));
        }

        return TranslateAsync(youdaoProvider, request, cancellationToken);
    }

    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        if (provider is not YoudaoTranslationProvider youdaoProvider)
        {
            return Task.FromResult(new ConnectionTestResult(
                false,
                TranslationFailureKind.BadResponse,
                "有道客户端需要有道智云翻译配置。"));
        }

        return TestConnectionAsync(youdaoProvider, cancellationToken);
    }

    public Task<string> TranslateAsync(
        YoudaoTranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);

        // Both credentials are trimmed before use, so the key sent in the form and the one hashed
        // into the sign match.
        var appKey = ValidateCredential(provider.AppKey, nameof(provider.AppKey));
        var appSecret = ValidateCredential(provider.AppSecret, nameof(provider.AppSecret));
        return TranslateCoreAsync(appKey, appSecret, request, cancellationToken);
    }

    /// <summary>
    /// Convenience overload that wraps the text and language in a TranslationRequest and runs the
    /// same validation path.
    /// </summary>
    public Task<string> TranslateAsync(
        YoudaoTranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        return TranslateAsync(
            provider,
            new TranslationRequest(text, targetLanguage),
            cancellationToken);
    }

    /// <summary>
    /// Any translation of a fixed short sample to English counts as success. Caller cancellation is
    /// not caught here and still propagates as OperationCanceledException.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(
        YoudaoTranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await TranslateAsync(
                provider,
                new TranslationRequest("连接测试", "en"),
                cancellationToken).ConfigureAwait(false);
            return new ConnectionTestResult(true);
        }
        catch (TranslationException exception)
        {
            return new ConnectionTestResult(false, exception.FailureKind, exception.Message);
        }
        catch (ArgumentException exception)
        {
            // ArgumentException comes from blank or control-character credentials or a blank
            // target language and is reported as BadResponse.
            return new ConnectionTestResult(false, TranslationFailureKind.BadResponse, exception.Message);
        }
    }

    private async Task<string> TranslateCoreAsync(
        string appKey,
        string appSecret,
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // Linked to the caller's token, so either the caller or the 20-second timer can cancel the
        // chunk loop and the HTTP calls.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        try
        {
            // Runs inside the try, but its ArgumentException matches none of the catches and
            // reaches the caller unchanged.
            var to = NormalizeTargetLanguage(request.TargetLanguage);
            var translated = new StringBuilder(request.Text.Length);
            foreach (var chunk in TranslationTextSplitter.Split(
                         request.Text,
                         MaxRequestCharacters))
            {
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Whitespace-only chunks are copied through without a request, which keeps the
                // spacing between translated pieces and avoids an empty-output error from the
                // service.
                if (string.IsNullOrWhiteSpace(chunk))
                {
                    translated.Append(chunk);
                    continue;
                }

                var translatedChunk = await SendChunkAsync(
                    appKey,
                    appSecret,
                    chunk,
                    to,
                    timeoutSource.Token).ConfigureAwait(false);
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Checked before appending, so the result never exceeds 40,000 characters. For
                // example, 39,000 characters already joined plus a 1,500-character chunk fails the
                // whole call rather than returning partial text.
                if (translated.Length + translatedChunk.Length > MaxOutputCharacters)
                {
                    throw new TranslationException(
                        TranslationFailureKind.BadResponse,
                        $"译文超过 {MaxOutputCharacters:N0} 个字符，已停止显示。");
                }

                translated.Append(translatedChunk);
            }

            return translated.ToString();
        }
        catch (TranslationException)
        {
            // Already-classified failures from SendChunkAsync pass through without being rewrapped
            // by the catches below.
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TranslationException(
                TranslationFailureKind.Timeout,
                "翻译请求超时。",
                innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            // Prefers the inner exception's message because it usually names the socket or TLS
            // cause.
            var detail = exception.InnerException?.Message ?? exception.Message;
            throw new TranslationException(
                TranslationFailureKind.Network,
                string.IsNullOrWhiteSpace(detail)
                    ? "无法连接有道翻译服务。"
                    : "无法连接有道翻译服务。 " + detail,
                exception.StatusCode,
                exception);
        }
    }

    private async Task<string> SendChunkAsync(
        string appKey,
        string appSecret,
        string sourceText,
        string to,
        CancellationToken cancellationToken)
    {
        var salt = _saltFactory();
        // Unix seconds in invariant culture; the same string goes into both the sign and the
        // curtime field.
        var curTime = _timeProvider.GetUtcNow().ToUnixTimeSeconds()
            .ToString(CultureInfo.InvariantCulture);
        // Long text is shortened before signing to its first 10 characters, its length and its
        // last 10 characters. A 25-character chunk signs as chars 0–9 + "25" + chars 15–24; text
        // of 20 characters or fewer is signed whole.
        var signInput = sourceText.Length > 20
            ? sourceText[..10] + sourceText.Length.ToString(CultureInfo.InvariantCulture) + sourceText[^10..]
            : sourceText;
        var signMaterial = appKey + signInput + salt + curTime + appSecret;
        // Lowercase hex SHA-256 of key, input, salt, time and secret in that order; any change to
        // this order or encoding makes the service reject the sign.
        var sign = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signMaterial))).ToLowerInvariant();

        var fields = new Dictionary<string, string>
        {
            ["q"] = sourceText,
            ["from"] = "auto",
            ["to"] = to,
            ["appKey"] = appKey,
            ["salt"] = salt,
            ["sign"] = sign,
            ["signType"] = "v3",
            ["curtime"] = curTime
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new FormUrlEncodedContent(fields)
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        TranslationHttp.SetUserAgent(request);

        // ResponseHeadersRead returns once headers arrive, so the body is pulled through the
        // size-capped reader instead of being fully buffered by HttpClient.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // The body is read before the status check, so an oversized error body fails on the size
        // limit first.
        var responseBytes = await TranslationHttp.ReadContentBytesAsync(
            response.Content,
            MaxResponseBytes,
            "有道",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Non-success statuses are mapped from the status code alone; the already-read body is not
        // inspected.
        if (!response.IsSuccessStatusCode)
        {
            throw CreateStatusException(response.StatusCode);
        }

        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw TranslationHttp.InvalidResponse("有道", response.StatusCode);
            }

            // An error is raised only when errorCode is a string other than "0". A missing or
            // non-string errorCode falls through to the translation check below.
            if (root.TryGetProperty("errorCode", out var errorCode) &&
                errorCode.ValueKind == JsonValueKind.String &&
                errorCode.GetString() != "0")
            {
                var message = root.TryGetProperty("errorMsg", out var messageElement) &&
                              messageElement.ValueKind == JsonValueKind.String
                    ? messageElement.GetString()
                    : null;
                throw CreateProviderException(
                    errorCode.GetString(),
                    message,
                    response.StatusCode,
                    appKey,
                    appSecret);
            }

            // Only the first array element is used, and it must be a string; any other shape is
            // reported as an invalid response.
            if (!root.TryGetProperty("translation", out var translationElement) ||
                translationElement.ValueKind != JsonValueKind.Array ||
                translationElement.GetArrayLength() == 0 ||
                translationElement[0].ValueKind != JsonValueKind.String)
            {
                throw TranslationHttp.InvalidResponse("有道", response.StatusCode);
            }

            var output = translationElement[0].GetString() ?? string.Empty;
            // A parsed but blank translation counts as BadResponse rather than being returned as
            // empty text.
            if (string.IsNullOrWhiteSpace(output))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "有道翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return output;
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson("有道", response.StatusCode, exception);
        }
    }

    /// <summary>
    /// Rejects null, empty or whitespace values, then rejects any control character left after
    /// trimming, since such characters would corrupt the signed form fields.
    /// </summary>
    private static string ValidateCredential(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("有道应用 ID 和应用密钥不能为空。", parameterName);
        }

        var trimmed = value.Trim();
        if (trimmed.Any(char.IsControl))
        {
            throw new ArgumentException("有道凭据格式无效。", parameterName);
        }

        return trimmed;
    }

    /// <summary>
    /// Matching is case-insensitive on the trimmed value, so "EN-GB" becomes "en". Unknown values
    /// pass through trimmed with their original casing, so "pt-BR" is sent as "pt-BR".
    /// </summary>
    private static string NormalizeTargetLanguage(string targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            throw new ArgumentException("目标语言不能为空。", nameof(targetLanguage));
        }

        var trimmed = targetLanguage.Trim();
        return trimmed.ToLowerInvariant() switch
        {
            "zh" or "zh-cn" or "zh-hans" or "chinese" or "简体中文" => "zh-CHS",
            "zh-tw" or "zh-hant" or "繁体中文" or "traditional chinese" => "zh-CHT",
            "en" or "en-us" or "en-gb" or "english" => "en",
            "ja" or "ja-jp" or "japanese" or "日本語" => "ja",
            "ko" or "ko-kr" or "한국어" or "korean" => "ko",
            "fr" or "fr-fr" or "français" or "french" => "fr",
            "de" or "de-de" or "deutsch" or "german" => "de",
            "es" or "es-es" or "spanish" or "español" => "es",
            "ru" or "ru-ru" or "russian" or "русский" => "ru",
            _ => trimmed
        };
    }

    private static string CreateSalt()
    {
        // The "N" format gives 32 hex digits without hyphens.
        return Guid.NewGuid().ToString("N");
    }

    private static TranslationException CreateProviderException(
        string? code,
        string? message,
        HttpStatusCode? statusCode,
        string appKey,
        string appSecret)
    {
        // The service code decides the kind when it is non-blank; a blank code falls back to the
        // HTTP status mapping.
        var failureKind = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        // Both the code and the message are redacted against the key and secret before they reach
        // the user-visible exception text.
        var redactedCode = TranslationHttp.Redact(code, appKey, appSecret) ?? "UnknownError";
        var redactedMessage = TranslationHttp.Redact(message, appKey, appSecret);
        var title = failureKind switch
        {
            TranslationFailureKind.Unauthorized => "有道翻译鉴权失败",
            TranslationFailureKind.RateLimited => "有道翻译请求受限",
            TranslationFailureKind.Timeout => "有道翻译请求超时",
            _ => "有道翻译返回错误"
        };
        var detail = string.IsNullOrWhiteSpace(redactedMessage)
            ? string.Empty
            : " " + redactedMessage;
        // TrimEnd removes the trailing space-free gap when there is no detail. For example, code
        // "108" with no message gives the Unauthorized title followed by " (108)。".
        return new TranslationException(
            failureKind,
            $"{title} ({redactedCode})。{detail}".TrimEnd(),
            statusCode);
    }

    private static TranslationFailureKind? MapProviderError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Codes outside both lists, including any unrecognized ones, map to BadResponse, so a
        // non-blank code never returns null here.
        return code is "101" or "102" or "108" or "111" or "207" or "202"
            ? TranslationFailureKind.Unauthorized
            : code is "113" or "114" or "115" or "116"
                ? TranslationFailureKind.RateLimited
                : TranslationFailureKind.BadResponse;
    }

    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        var failureKind = TranslationHttp.MapStatusCode(statusCode);
        var message = failureKind switch
        {
            TranslationFailureKind.Unauthorized => "有道翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "有道翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "有道翻译请求超时。",
            _ => $"有道翻译服务返回错误 {(int)statusCode}。"
        };
        return new TranslationException(failureKind, message, statusCode);
    }
}
