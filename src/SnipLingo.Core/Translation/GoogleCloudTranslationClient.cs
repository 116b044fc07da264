/*
 * Translates text through the Google Cloud Translation v2 REST endpoint and reports connection
 * health, implementing the shared translation client contract. Callers go through the
 * provider-typed overloads, which validate the API key and hand off to TranslateCoreAsync. That
 * method splits the text into chunks of at most 2,000 characters and sends each non-blank chunk
 * through SendChunkAsync. All chunks share a single 20-second timeout and a cap on the total
 * output length. HTTP, cancellation and JSON failures are turned into TranslationException values
 * that carry a failure kind, so callers see one exception type.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Translation;

public sealed class GoogleCloudTranslationClient : ITranslationClient
{
    /// <summary>
    /// The API key is added later as the "key" query parameter on this endpoint, not sent as a
    /// header.
    /// </summary>
    private static readonly Uri Endpoint = new("https://translation.googleapis.com/language/translate/v2");
    /// <summary>
    /// This one budget covers the whole request, all chunks together, not each HTTP call.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private const int MaxRequestCharacters = 2000;
    /// <summary>
    /// The check runs before each append, so the text already built never exceeds this many
    /// characters.
    /// </summary>
    private const int MaxOutputCharacters = 40_000;

    private readonly HttpClient _httpClient;
    private readonly TimeProvider _timeProvider;

    public GoogleCloudTranslationClient(HttpClient httpClient, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.GoogleCloud;

    /// <summary>
    /// Entry point for the generic contract: any provider that is not a Google one throws instead
    /// of being sent.
    /// </summary>
    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        if (provider is not GoogleCloudTranslationProvider googleProvider)
        {
            throw new ArgumentException("谷歌客户端需要 Google Cloud Translation 配置。", nameof(provider));
        }

        return TranslateAsync(googleProvider, request, cancellationToken);
    }

    /// <summary>
    /// Unlike TranslateAsync, a provider of the wrong type yields a failed result rather than an
    /// exception.
    /// </summary>
    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        if (provider is not GoogleCloudTranslationProvider googleProvider)
        {
            return Task.FromResult(new ConnectionTestResult(
                false,
                TranslationFailureKind.BadResponse,
                "谷歌客户端需要 Google Cloud Translation 配置。"));
        }

        return TestConnectionAsync(googleProvider, cancellationToken);
    }

    public Task<string> TranslateAsync(
        GoogleCloudTranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);
        // The trimmed key is what gets sent, so surrounding whitespace in saved settings does no
        // harm.
        var apiKey = ValidateCredential(provider.ApiKey, nameof(provider.ApiKey));
        return TranslateCoreAsync(apiKey, request, cancellationToken);
    }

    public Task<string> TranslateAsync(
        GoogleCloudTranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        return TranslateAsync(provider, new TranslationRequest(text, targetLanguage), cancellationToken);
    }

    public async Task<ConnectionTestResult> TestConnectionAsync(
        GoogleCloudTranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Translates a short fixed phrase into Simplified Chinese and throws the translated
            // text away. Only success or failure matters here.
            await TranslateAsync(provider, new TranslationRequest("Connection test", "zh-CN"), cancellationToken).ConfigureAwait(false);
            return new ConnectionTestResult(true);
        }
        catch (TranslationException ex)
        {
            return new ConnectionTestResult(false, ex.FailureKind, ex.Message);
        }
        catch (ArgumentException ex)
        {
            return new ConnectionTestResult(false, TranslationFailureKind.BadResponse, ex.Message);
        }
    }

    private async Task<string> TranslateCoreAsync(string apiKey, TranslationRequest request, CancellationToken cancellationToken)
    {
        // Linking to the caller's token lets either the caller or the timeout stop the work. The
        // catch below uses the caller's token to tell the two cases apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        try
        {
            // An empty or blank target language throws ArgumentException here. It escapes
            // TranslateCoreAsync without being wrapped.
            var targetLanguage = NormalizeTargetLanguage(request.TargetLanguage);
            var translated = new StringBuilder(request.Text.Length);

            foreach (var chunk in TranslationTextSplitter.Split(request.Text, MaxRequestCharacters))
            {
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Chunks made only of whitespace are copied as they are with no request sent, so
                // spacing between chunks is kept and no call is spent on it.
                if (string.IsNullOrWhiteSpace(chunk))
                {
                    translated.Append(chunk);
                    continue;
                }

                var translatedChunk = await SendChunkAsync(apiKey, chunk, targetLanguage, timeoutSource.Token)
                    .ConfigureAwait(false);
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Example: with 39,500 characters already built and a 600-character chunk, 40,100
                // > 40,000, so the call fails and no partial text is returned.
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
            throw;
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TranslationException(TranslationFailureKind.Timeout, "翻译请求超时。", innerException: ex);
        }
        catch (HttpRequestException ex)
        {
            // The inner exception's message is preferred because it usually names the socket or
            // TLS cause.
            var detail = ex.InnerException?.Message ?? ex.Message;
            throw new TranslationException(
                TranslationFailureKind.Network,
                string.IsNullOrWhiteSpace(detail) ? "无法连接谷歌翻译服务。" : $"无法连接谷歌翻译服务。 {detail}",
                ex.StatusCode,
                ex);
        }
        catch (JsonException ex)
        {
            // Catches JSON errors raised outside SendChunkAsync's own parsing, which has no
            // response at hand, so no status code is attached.
            throw TranslationHttp.InvalidJson("谷歌", innerException: ex);
        }
    }

    private async Task<string> SendChunkAsync(
        string apiKey,
        string sourceText,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        // The key is URL-escaped so characters such as '+' or '&' cannot break the query string.
        var uriBuilder = new UriBuilder(Endpoint)
        {
            Query = $"key={Uri.EscapeDataString(apiKey)}",
        };

        // The body has the shape {"q":[text],"target":lang,"format":"text"}. "text" asks for plain
        // text rather than HTML.
        var serializedBody = JsonSerializer.SerializeToUtf8Bytes(
            new TranslateRequestPayload(
                [sourceText],
                targetLanguage,
                "text"));

        using var request = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
        {
            Content = new ByteArrayContent(serializedBody),
        };

        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        TranslationHttp.SetUserAgent(request);

        // ResponseHeadersRead lets the body be read through ReadContentBytesAsync with its
        // MaxResponseBytes limit instead of being buffered in full by HttpClient.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        var responseBytes = await TranslationHttp.ReadContentBytesAsync(response.Content, TranslationHttp.MaxResponseBytes, "谷歌", cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // The error body is read first so the provider's own code and message can be shown. The
        // generic status message is used only when the body has neither.
        if (!response.IsSuccessStatusCode)
        {
            if (TryReadProviderError(responseBytes, out var providerCode, out var providerMessage))
            {
                throw CreateProviderException(providerCode, providerMessage, response.StatusCode, apiKey);
            }

            throw CreateStatusException(response.StatusCode);
        }

        try
        {
            using var document = JsonDocument.Parse(responseBytes);

            var root = document.RootElement;
            // Expects data.translations[0].translatedText as a string. Any missing or wrongly
            // typed level counts as an invalid response. Only the first entry is read because the
            // request sent one string.
            if (!root.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Object
                || !data.TryGetProperty("translations", out var translations)
                || translations.ValueKind != JsonValueKind.Array
                || translations.GetArrayLength() == 0
                || !translations[0].TryGetProperty("translatedText", out var textElement)
                || textElement.ValueKind != JsonValueKind.String)
            {
                throw TranslationHttp.InvalidResponse("谷歌", response.StatusCode);
            }

            var translatedText = textElement.GetString() ?? string.Empty;
            // A blank translation counts as a failure so that a chunk cannot quietly vanish from
            // the output.
            if (string.IsNullOrWhiteSpace(translatedText))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "谷歌翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return translatedText;
        }
        catch (JsonException ex)
        {
            throw TranslationHttp.InvalidJson("谷歌", response.StatusCode, ex);
        }
    }

    private static string ValidateCredential(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Google Cloud API Key 不能为空。", parameterName);
        }

        var normalized = value.Trim();
        // Control characters such as a newline pasted in the middle would corrupt the query
        // string, so they are rejected after trimming.
        if (normalized.Any(char.IsControl))
        {
            throw new ArgumentException("Google Cloud API Key 格式无效。", parameterName);
        }

        return normalized;
    }

    private static string NormalizeTargetLanguage(string targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            throw new ArgumentException("目标语言不能为空。", nameof(targetLanguage));
        }

        var normalized = targetLanguage.Trim();
        // Matching is on the lowercased form. Example: " ZH-Hans " trims to "ZH-Hans", lowercases
        // to "zh-hans" and maps to "zh-CN". Values not in the table, such as "pt-BR", are sent
        // trimmed but with their case unchanged.
        return normalized.ToLowerInvariant() switch
        {
            "zh" or "zh-cn" or "zh-hans" or "chinese" or "简体中文" => "zh-CN",
            "zh-tw" or "zh-hant" or "繁体中文" or "traditional chinese" => "zh-TW",
            "en" or "en-us" or "en-gb" or "english" => "en",
            "ja" or "ja-jp" or "japanese" or "日本語" => "ja",
            "ko" or "ko-kr" or "한국어" or "korean" => "ko",
            "fr" or "fr-fr" or "français" or "french" => "fr",
            "de" or "de-de" or "deutsch" or "german" => "de",
            "es" or "es-es" or "spanish" or "español" => "es",
            "ru" or "ru-ru" or "russian" or "русский" => "ru",
            _ => normalized,
        };
    }

    private static bool TryReadProviderError(
        byte[] responseBytes,
        out string? code,
        out string? message)
    {
        code = null;
        message = null;

        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("error", out var error)
                || error.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (error.TryGetProperty("code", out var codeElement)
                && codeElement.ValueKind == JsonValueKind.Number)
            {
                // The numeric code is stored as text so MapProviderError can match it against
                // strings such as "401".
                code = codeElement.GetInt64().ToString();
            }

            if (error.TryGetProperty("message", out var messageElement)
                && messageElement.ValueKind == JsonValueKind.String)
            {
                message = messageElement.GetString();
            }

            // A body with an error object but no usable code or message returns false, and the
            // caller falls back to the HTTP status.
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
        // The provider's code wins. The HTTP status mapping is used only when no code was read.
        var failure = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        // Code and message both pass through Redact with the key before they reach the exception
        // text. "UnknownError" is used when Redact returns null.
        var safeCode = TranslationHttp.Redact(code, apiKey) ?? "UnknownError";
        var safeMessage = TranslationHttp.Redact(message, apiKey);
        var headline = failure switch
        {
            TranslationFailureKind.Unauthorized => "谷歌翻译鉴权失败",
            TranslationFailureKind.RateLimited => "谷歌翻译请求受限",
            TranslationFailureKind.Timeout => "谷歌翻译请求超时",
            _ => "谷歌翻译返回错误",
        };
        var detail = string.IsNullOrWhiteSpace(safeMessage) ? string.Empty : $" {safeMessage}";

        return new TranslationException(
            failure,
            $"{headline} ({safeCode})。{detail}".TrimEnd(),
            statusCode);
    }

    private static TranslationFailureKind? MapProviderError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Any other code, including 5xx ones, maps to BadResponse and not to a status-based kind.
        return code switch
        {
            "401" or "403" => TranslationFailureKind.Unauthorized,
            "429" => TranslationFailureKind.RateLimited,
            _ => TranslationFailureKind.BadResponse,
        };
    }

    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        var failure = TranslationHttp.MapStatusCode(statusCode);
        var message = failure switch
        {
            TranslationFailureKind.Unauthorized => "谷歌翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "谷歌翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "谷歌翻译请求超时。",
            _ => $"谷歌翻译服务返回错误 {(int)statusCode}。",
        };

        return new TranslationException(failure, message, statusCode);
    }

    private sealed record TranslateRequestPayload(
        [property: JsonPropertyName("q")] IReadOnlyList<string> Q,
        [property: JsonPropertyName("target")] string Target,
        [property: JsonPropertyName("format")] string Format);
}
