/*
 * Translates text through the Yandex Cloud Translate v2 HTTP API and runs connection checks
 * against it. Calls made through the general ITranslationClient interface are checked for a Yandex
 * provider and passed on to the typed overloads. Those overloads validate the API key and hand off
 * to TranslateCoreAsync. That method normalizes the target language, splits the text with a
 * 2000-character limit, posts each non-blank piece through SendChunkAsync and joins the results
 * under one shared timeout and an output cap. HTTP, JSON and timeout failures become
 * TranslationException values with a failure kind, and the API key is redacted from
 * provider-supplied error text.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Translation;

/// <summary>
/// Yandex Cloud Translate v2 客户端。
/// 使用 translate.api.cloud.yandex.net/translate/v2/translate，
/// 以 Api-Key {API_KEY} 鉴权传入 apiKey。
/// </summary>
public sealed class YandexTranslationClient : ITranslationClient
{
    private static readonly Uri Endpoint = new("https://translate.api.cloud.yandex.net/translate/v2/translate");
    /// <summary>
    /// One deadline for a whole TranslateCoreAsync call, shared by every chunk request rather than
    /// applied to each one.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Length limit passed to TranslationTextSplitter for each request piece.
    /// </summary>
    private const int MaxRequestCharacters = 2000;
    /// <summary>
    /// Cap on the joined translation, checked before each fragment is appended.
    /// </summary>
    private const int MaxOutputCharacters = 40_000;
    /// <summary>
    /// Upper bound on bytes read from any single response body, enforced by
    /// TranslationHttp.ReadContentBytesAsync.
    /// </summary>
    private const int MaxResponseBytes = 1_048_576;

    private readonly HttpClient _httpClient;
    private readonly TimeProvider _timeProvider;

    public YandexTranslationClient(HttpClient httpClient, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Falls back to the system clock when no provider is given.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.Yandex;

    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // A provider of another type is a caller error here and throws, whereas
        // TestConnectionAsync reports the same mismatch as a failed result.
        if (provider is not YandexTranslationProvider yandex)
        {
            throw new ArgumentException("Yandex 客户端需要 Yandex Translate 配置。", nameof(provider));
        }

        return TranslateAsync(yandex, request, cancellationToken);
    }

    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        if (provider is not YandexTranslationProvider yandex)
        {
            return Task.FromResult(
                new ConnectionTestResult(
                    false,
                    TranslationFailureKind.BadResponse,
                    "Yandex 客户端需要 Yandex Translate 配置。"));
        }

        return TestConnectionAsync(yandex, cancellationToken);
    }

    public Task<string> TranslateAsync(YandexTranslationProvider provider, TranslationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);
        // The key is trimmed once here, so every chunk request sends the same cleaned value.
        var apiKey = ValidateCredential(provider.ApiKey, nameof(provider.ApiKey));

        return TranslateCoreAsync(apiKey, request, cancellationToken);
    }

    /// <summary>普通字符串重载，保留向后兼容性。</summary>
    public Task<string> TranslateAsync(
        YandexTranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default)
        => TranslateAsync(
            provider,
            new TranslationRequest(text, targetLanguage),
            cancellationToken);

    /// <summary>
    /// 通过进行一次最小请求来校验凭据与服务连通性。
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(
        YandexTranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs a real translation of a short phrase into Chinese, so success means the key was
            // accepted and a non-empty translation came back.
            await TranslateAsync(provider, new TranslationRequest("Connection test", "zh"), cancellationToken).ConfigureAwait(false);
            return new ConnectionTestResult(true, null, null);
        }
        catch (TranslationException exception)
        {
            return new ConnectionTestResult(false, exception.FailureKind, exception.Message);
        }
        catch (ArgumentException exception)
        {
            // ArgumentException also covers ArgumentNullException and the key and target-language
            // checks, so bad settings become a failed result. Cancellation by the caller is not
            // caught and still propagates.
            return new ConnectionTestResult(false, TranslationFailureKind.BadResponse, exception.Message);
        }
    }

    private async Task<string> TranslateCoreAsync(
        string apiKey,
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // Linking to the caller's token lets either the caller or the 20-second timer stop the
        // loop and any request in flight.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        try
        {
            var target = NormalizeTargetLanguage(request.TargetLanguage);
            var translated = new StringBuilder(request.Text.Length);
            // Fragments are appended in split order, so the output keeps the source's piece order.
            foreach (var part in TranslationTextSplitter.Split(request.Text, MaxRequestCharacters))
            {
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Blank pieces are copied through without a request, which keeps spacing between
                // pieces and avoids a call that would come back empty.
                if (string.IsNullOrWhiteSpace(part))
                {
                    translated.Append(part);
                    continue;
                }

                var fragment = await SendChunkAsync(apiKey, part, target, timeoutSource.Token)
                    .ConfigureAwait(false);
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Example: 39,000 characters already joined plus a 1,500-character fragment gives
                // 40,500, which exceeds 40,000, so the call throws and returns nothing, not even
                // the partial text.
                if (translated.Length + fragment.Length > MaxOutputCharacters)
                {
                    throw new TranslationException(
                        TranslationFailureKind.BadResponse,
                        $"译文超过 {MaxOutputCharacters:N0} 个字符，已停止显示。");
                }
                translated.Append(fragment);
            }

            return translated.ToString();
        }
        catch (TranslationException)
        {
            // Errors already built by SendChunkAsync or the output cap pass through unchanged, so
            // the catches below never wrap them again.
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter only matches when the caller's token is not cancelled, so only the
            // internal timer yields a Timeout failure. A cancellation by the caller propagates as
            // OperationCanceledException.
            throw new TranslationException(
                TranslationFailureKind.Timeout,
                "翻译请求超时。",
                innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            // The inner exception's message is preferred because it usually names the underlying
            // socket or TLS problem.
            var detail = exception.InnerException?.Message ?? exception.Message;
            throw new TranslationException(
                TranslationFailureKind.Network,
                string.IsNullOrWhiteSpace(detail)
                    ? "无法连接 Yandex 翻译服务。"
                    : $"无法连接 Yandex 翻译服务。 {detail}",
                exception.StatusCode,
                exception);
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson("Yandex", innerException: exception);
        }
    }

    private async Task<string> SendChunkAsync(
        string apiKey,
        string sourceText,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        // The request sends a single text and asks the service to detect the source language.
        var payload = new TranslateRequestPayload(
            new[] { sourceText },
            targetLanguage,
            "auto");

        var requestBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new ByteArrayContent(requestBytes)
        };

        // The body is sent as UTF-8 JSON bytes, so the content type is set explicitly.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Yandex Cloud Translate v2 使用 "Api-Key" 鉴权前缀。
        request.Headers.TryAddWithoutValidation("Authorization", $"Api-Key {apiKey}");
        TranslationHttp.SetUserAgent(request);

        // Only headers are awaited here, so the body can be read through the byte-capped reader
        // below rather than buffered without a limit.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        var responseBytes = await TranslationHttp.ReadContentBytesAsync(
            response.Content,
            MaxResponseBytes,
            "Yandex",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // The body has already been read at this point, so an error response can be inspected for
        // the provider's own code and message before falling back to the HTTP status.
        if (!response.IsSuccessStatusCode)
        {
            if (TryReadProviderError(responseBytes, out var code, out var message))
            {
                throw CreateProviderException(code, message, response.StatusCode, apiKey);
            }

            throw CreateStatusException(response.StatusCode);
        }

        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            var root = document.RootElement;
            // Only the first entry of "translations" is used, which matches the single text sent
            // in the payload.
            if (!root.TryGetProperty("translations", out var translations)
                || translations.ValueKind != JsonValueKind.Array
                || translations.GetArrayLength() == 0
                || !translations[0].TryGetProperty("text", out var textElement)
                || textElement.ValueKind != JsonValueKind.String)
            {
                throw TranslationHttp.InvalidResponse("Yandex", response.StatusCode);
            }

            var translated = textElement.GetString() ?? string.Empty;
            // A successful response with blank text is treated as a failure, so callers never
            // receive an empty translation.
            if (string.IsNullOrWhiteSpace(translated))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "Yandex 翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return translated;
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson("Yandex", response.StatusCode, exception);
        }
    }

    private static string ValidateCredential(string? value, string parameterName)
    {
        // Null, empty and all-whitespace keys are rejected alike.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Yandex API Key 不能为空。", parameterName);
        }

        var trimmed = value.Trim();
        // Trim removes only leading and trailing whitespace, so a key such as "ab\tc" still fails
        // here and never reaches the Authorization header.
        if (trimmed.Any(char.IsControl))
        {
            throw new ArgumentException("Yandex API Key 格式无效。", parameterName);
        }

        return trimmed;
    }

    private static string NormalizeTargetLanguage(string targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            throw new ArgumentException("目标语言不能为空。", nameof(targetLanguage));
        }

        var trimmed = targetLanguage.Trim();
        // Matching is case-insensitive. Example: " EN-US " trims to "EN-US", lowers to "en-us" and
        // maps to "en". An unlisted value such as "pt-BR" is returned trimmed with its original
        // casing.
        return trimmed.ToLowerInvariant() switch
        {
            "zh" or "zh-cn" or "zh-hans" or "chinese" or "简体中文" => "zh",
            "zh-tw" or "zh-hant" or "繁体中文" or "traditional chinese" => "zh",
            "en" or "en-us" or "en-gb" or "english" => "en",
            "ja" or "ja-jp" or "japanese" or "日本語" => "ja",
            "ko" or "ko-kr" or "한국어" or "korean" => "ko",
            "fr" or "fr-fr" or "français" or "french" => "fr",
            "de" or "de-de" or "deutsch" or "german" => "de",
            "es" or "es-es" or "spanish" or "español" => "es",
            "ru" or "ru-ru" or "russian" or "русский" => "ru",
            _ => trimmed,
        };
    }

    /// <summary>
    /// Reads an error body of the form {"code": ..., "message": ...}. A body that is not JSON, is
    /// not an object or has no "code" property returns false.
    /// </summary>
    private static bool TryReadProviderError(byte[] responseBytes, out string? code, out string? message)
    {
        code = null;
        message = null;
        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("code", out var codeElement))
            {
                return false;
            }

            if (codeElement.ValueKind == JsonValueKind.Number)
            {
                // A numeric code is turned into its decimal string, so a code of 16 is matched by
                // MapProviderError as "16".
                code = codeElement.GetInt64().ToString();
            }
            else if (codeElement.ValueKind == JsonValueKind.String)
            {
                code = codeElement.GetString();
            }

            if (root.TryGetProperty("message", out var messageElement)
                && messageElement.ValueKind == JsonValueKind.String)
            {
                message = messageElement.GetString();
            }

            // A body that carries only a message still counts as a provider error, even when the
            // code is null or of another JSON type.
            return !string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(message);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static TranslationException CreateProviderException(
        string? code,
        string? message,
        HttpStatusCode? statusCode,
        string apiKey)
    {
        // A code that MapProviderError cannot classify falls back to the HTTP status mapping.
        var kind = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        // Provider text may echo the request, so the key is redacted from the code and message
        // before they are shown. A missing code is shown as "UnknownError".
        var safeCode = TranslationHttp.Redact(code, apiKey) ?? "UnknownError";
        var safeMessage = TranslationHttp.Redact(message, apiKey);
        var title = kind switch
        {
            TranslationFailureKind.Unauthorized => "Yandex 翻译鉴权失败",
            TranslationFailureKind.RateLimited => "Yandex 翻译请求受限",
            TranslationFailureKind.Timeout => "Yandex 翻译请求超时",
            _ => "Yandex 翻译返回错误",
        };

        return new TranslationException(
            kind,
            $"{title} ({safeCode})。{(string.IsNullOrWhiteSpace(safeMessage) ? string.Empty : " " + safeMessage)}"
                .TrimEnd(),
            statusCode);
    }

    private static TranslationFailureKind? MapProviderError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Matches exact strings, so both HTTP-style and numeric provider codes arrive here as
        // text. Any other non-blank code is treated as BadResponse rather than falling back to the
        // HTTP status.
        return code switch
        {
            "401" or "403" or "16" => TranslationFailureKind.Unauthorized,
            "429" or "8" => TranslationFailureKind.RateLimited,
            _ => TranslationFailureKind.BadResponse,
        };
    }

    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        // Used when the error body has no readable provider error, so the HTTP status alone
        // decides the kind and message.
        var kind = TranslationHttp.MapStatusCode(statusCode);
        var message = kind switch
        {
            TranslationFailureKind.Unauthorized => "Yandex 翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "Yandex 翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "Yandex 翻译请求超时。",
            _ => $"Yandex 翻译服务返回错误 {(int)statusCode}。",
        };

        return new TranslationException(kind, message, statusCode);
    }

    /// <summary>
    /// Serialized with the camelCase names the API expects. The attributes on the redeclared
    /// properties fix those names regardless of serializer options.
    /// </summary>
    private sealed record TranslateRequestPayload(
        IReadOnlyList<string> Texts,
        string TargetLanguageCode,
        string SourceLanguageCode)
    {
        [JsonPropertyName("texts")]
        public IReadOnlyList<string> Texts { get; init; } = Texts;

        [JsonPropertyName("targetLanguageCode")]
        public string TargetLanguageCode { get; init; } = TargetLanguageCode;

        [JsonPropertyName("sourceLanguageCode")]
        public string SourceLanguageCode { get; init; } = SourceLanguageCode;
    }
}
