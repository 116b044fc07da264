/*
 * Translates text through a remote HTTP translation service whose requests are signed with
 * HMAC-SHA256. The public calls validate and trim the three credentials. TranslateCoreAsync then
 * normalizes the target language, splits the text into chunks and sends each non-blank chunk
 * through SendChunkAsync, joining the results under one shared timeout and an output cap.
 * SendChunkAsync builds the JSON body, its SHA-256 digest, a Date value and a signed Authorization
 * header, then reads the translation out of the response. Failures surface as TranslationException
 * with a failure kind, and connection tests turn those and argument errors into a
 * ConnectionTestResult.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Translation;

public sealed class IflytekTranslationClient : ITranslationClient
{
    /// <summary>
    /// Passed to TranslationTextSplitter.Split as the chunk limit, so one input can become several
    /// signed requests.
    /// </summary>
    private const int MaxRequestCharacters = 250;
    /// <summary>
    /// Limit on the joined translation; exceeding it aborts the whole call instead of truncating.
    /// </summary>
    private const int MaxOutputCharacters = 40_000;
    /// <summary>
    /// Label passed to the shared TranslationHttp helpers when they build their error exceptions.
    /// </summary>
    private const string ServicePrefix = "讯飞";
    private static readonly Uri Endpoint = new("https://itrans.xfyun.cn/v2/its");
    /// <summary>
    /// Covers the whole call, every chunk included, because one linked token source is created per
    /// TranslateCoreAsync call.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies the clock for the signed Date value, so a caller can inject a fixed time.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// A null httpClient throws at once; a null timeProvider falls back to the system clock.
    /// </summary>
    public IflytekTranslationClient(HttpClient httpClient, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.Iflytek;

    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // A provider of the wrong type throws here, while TestConnectionAsync reports the same
        // mismatch as a failed result instead.
        if (provider is not IflytekTranslationProvider iflytek)
        {
            throw new ArgumentException("讯飞客户端需要讯飞机器翻译配置。", nameof(provider));
        }

        return TranslateAsync(iflytek, request, cancellationToken);
    }

    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        if (provider is not IflytekTranslationProvider iflytek)
        {
            return Task.FromResult(new ConnectionTestResult(
                false,
                TranslationFailureKind.BadResponse,
                "讯飞客户端需要讯飞机器翻译配置。"));
        }

        return TestConnectionAsync(iflytek, cancellationToken);
    }

    public Task<string> TranslateAsync(
        IflytekTranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);

        // Each credential is validated and trimmed before any network work, so a blank or
        // malformed value fails with ArgumentException rather than a rejected request.
        var appId = ValidateCredential(provider.AppId, nameof(provider.AppId));
        var apiKey = ValidateCredential(provider.ApiKey, nameof(provider.ApiKey));
        var apiSecret = ValidateCredential(provider.ApiSecret, nameof(provider.ApiSecret));

        return TranslateCoreAsync(appId, apiKey, apiSecret, request, cancellationToken);
    }

    public Task<string> TranslateAsync(
        IflytekTranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default) =>
        TranslateAsync(provider, new TranslationRequest(text, targetLanguage), cancellationToken);

    /// <summary>
    /// Translating a fixed sample into "en" exercises the credentials, the signing and the network
    /// path end to end.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(
        IflytekTranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await TranslateAsync(provider, new TranslationRequest("连接测试", "en"), cancellationToken).ConfigureAwait(false);
            return new ConnectionTestResult(true);
        }
        catch (TranslationException exception)
        {
            return new ConnectionTestResult(false, exception.FailureKind, exception.Message);
        }
        catch (ArgumentException exception)
        {
            return new ConnectionTestResult(false, TranslationFailureKind.BadResponse, exception.Message);
        }
    }

    private async Task<string> TranslateCoreAsync(
        string appId,
        string apiKey,
        string apiSecret,
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // Linking to the caller's token lets the filter below tell the two apart: if only the
        // internal 20-second limit fired, the cancellation becomes a Timeout failure, while caller
        // cancellation propagates unchanged.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        try
        {
            var targetLanguage = NormalizeTargetLanguage(request.TargetLanguage);
            var translated = new StringBuilder(request.Text.Length);
            foreach (var sourceChunk in TranslationTextSplitter.Split(request.Text, MaxRequestCharacters))
            {
                timeoutSource.Token.ThrowIfCancellationRequested();

                // Blank chunks are copied as they are and never sent, which keeps the spacing
                // between chunks and saves a request.
                if (string.IsNullOrWhiteSpace(sourceChunk))
                {
                    translated.Append(sourceChunk);
                    continue;
                }

                var translatedChunk = await SendChunkAsync(
                    appId,
                    apiKey,
                    apiSecret,
                    sourceChunk,
                    targetLanguage,
                    timeoutSource.Token).ConfigureAwait(false);

                timeoutSource.Token.ThrowIfCancellationRequested();
                // For example, with 39,900 characters already joined, a 200-character chunk makes
                // 40,100 and the call throws, discarding partial output.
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
            // Rethrown unchanged so that failures already classified keep their kind and message.
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TranslationException(TranslationFailureKind.Timeout, "翻译请求超时。", null, exception);
        }
        catch (HttpRequestException exception)
        {
            // The inner exception usually carries the socket or TLS detail, so it is preferred
            // over the outer message.
            var detail = exception.InnerException?.Message ?? exception.Message;
            throw new TranslationException(
                TranslationFailureKind.Network,
                string.IsNullOrWhiteSpace(detail)
                    ? "无法连接讯飞翻译服务。"
                    : "无法连接讯飞翻译服务。 " + detail,
                exception.StatusCode,
                exception);
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson(ServicePrefix, null, exception);
        }
    }

    private async Task<string> SendChunkAsync(
        string appId,
        string apiKey,
        string apiSecret,
        string sourceText,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        var host = "itrans.xfyun.cn";
        // Formatted with the invariant culture so day and month names are not localized; the same
        // string is used in both the signature and the Date header, and they must match.
        var date = _timeProvider.GetUtcNow().ToUniversalTime()
            .ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture);
        var payload = new ItransPayload(
            new ItransCommon(appId),
            // The service does not detect the source language: text is sent as Chinese, and as
            // English when Chinese is the target, which is what the app asks Chinese for.
            new ItransBusiness(targetLanguage == "cn" ? "en" : "cn", targetLanguage),
            new ItransData(Convert.ToBase64String(Encoding.UTF8.GetBytes(sourceText))));

        // The digest is computed over these exact bytes, so the body must be sent as serialized
        // here and never re-encoded.
        var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var digest = "SHA-256=" + Convert.ToBase64String(SHA256.HashData(bodyBytes));
        // Lines must appear in the same order as the "headers" list in the Authorization value
        // (host, date, request-line, digest), joined by newlines with none after the digest; the
        // request line must match the endpoint path and method.
        var signatureString =
            $"host: {host}\n" +
            $"date: {date}\n" +
            "POST /v2/its HTTP/1.1\n" +
            $"digest: {digest}";
        // The base64 HMAC-SHA256 of the signature string, keyed with the UTF-8 bytes of the API
        // secret.
        var signature = Convert.ToBase64String(HmacSha256(apiSecret, signatureString));
        var authorization =
            $"api_key=\"{apiKey}\", algorithm=\"hmac-sha256\", " +
            $"headers=\"host date request-line digest\", " +
            $"signature=\"{signature}\"";

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new ByteArrayContent(bodyBytes)
        };
        // TryAddWithoutValidation is needed because Host, Date and Digest are set as raw strings
        // that must match the signed values byte for byte.
        request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        request.Headers.TryAddWithoutValidation("Accept", "application/json,version=1.0");
        request.Headers.TryAddWithoutValidation("Host", host);
        request.Headers.TryAddWithoutValidation("Date", date);
        request.Headers.TryAddWithoutValidation("Digest", digest);
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        TranslationHttp.SetUserAgent(request);

        // Only the headers are awaited; the body is then read through
        // TranslationHttp.ReadContentBytesAsync with MaxResponseBytes as its limit.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var responseBytes = await TranslationHttp.ReadContentBytesAsync(
            response.Content,
            TranslationHttp.MaxResponseBytes,
            ServicePrefix,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // The body has already been read at this point, but a failing status is reported from the
        // status code alone, without parsing it.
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
                throw TranslationHttp.InvalidResponse(ServicePrefix, response.StatusCode);
            }

            // A missing or non-numeric code is treated as success and falls through to the data
            // checks; only a numeric non-zero code is a service error.
            if (root.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.Number
                && code.GetInt64() != 0)
            {
                var message = root.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String
                    ? messageValue.GetString()
                    : null;
                throw CreateProviderException(code.GetInt64().ToString(CultureInfo.InvariantCulture), message, response.StatusCode, appId, apiKey, apiSecret);
            }

            // The translation must sit at data.result.trans_result.dst as a string; any missing
            // level or wrong kind along that path is an invalid response.
            if (!root.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Object
                || !data.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Object
                || !result.TryGetProperty("trans_result", out var transResult)
                || transResult.ValueKind != JsonValueKind.Object
                || !transResult.TryGetProperty("dst", out var destination)
                || destination.ValueKind != JsonValueKind.String)
            {
                throw TranslationHttp.InvalidResponse(ServicePrefix, response.StatusCode);
            }

            var translation = destination.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(translation))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "讯飞翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return translation;
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson(ServicePrefix, response.StatusCode, exception);
        }
    }

    /// <summary>
    /// Whitespace-only values are rejected, and trimming happens before the control-character
    /// check, so only embedded characters such as a newline inside the value fail the second test.
    /// </summary>
    private static string ValidateCredential(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("讯飞 APPID、APIKey 和 APISecret 不能为空。", parameterName);
        }

        var trimmed = value.Trim();
        if (trimmed.Any(char.IsControl))
        {
            throw new ArgumentException("讯飞凭据格式无效。", parameterName);
        }

        return trimmed;
    }

    /// <summary>
    /// Matching is case-insensitive after trimming, and unknown values pass through trimmed but
    /// with their original case: " ZH-CN " gives "cn", while " it-IT " gives "it-IT".
    /// </summary>
    private static string NormalizeTargetLanguage(string? targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            throw new ArgumentException("目标语言不能为空。", nameof(targetLanguage));
        }

        var value = targetLanguage.Trim();
        return value.ToLowerInvariant() switch
        {
            "zh" or "zh-cn" or "zh-hans" or "chinese" or "简体中文" => "cn",
            "zh-tw" or "zh-hant" or "繁体中文" or "traditional chinese" => "cht",
            "en" or "en-us" or "en-gb" or "english" => "en",
            "ja" or "ja-jp" or "japanese" or "日本語" => "ja",
            "ko" or "ko-kr" or "한국어" or "korean" => "ko",
            "fr" or "fr-fr" or "français" or "french" => "fr",
            "de" or "de-de" or "deutsch" or "german" => "de",
            "es" or "es-es" or "spanish" or "español" => "es",
            "ru" or "ru-ru" or "russian" or "русский" => "ru",
            _ => value
        };
    }

    private static TranslationException CreateProviderException(
        string code,
        string? message,
        HttpStatusCode? statusCode,
        string appId,
        string apiKey,
        string apiSecret)
    {
        // The service's own code decides the kind first; the HTTP status mapping is only the
        // fallback when MapProviderError returns null.
        var kind = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        // Both code and message are passed through TranslationHttp.Redact with the credentials
        // before going into user-facing text; a null result for the code becomes "UnknownError".
        var safeCode = TranslationHttp.Redact(code, appId, apiKey, apiSecret) ?? "UnknownError";
        var safeMessage = TranslationHttp.Redact(message, appId, apiKey, apiSecret);
        var subject = kind switch
        {
            TranslationFailureKind.Unauthorized => "讯飞翻译鉴权失败",
            TranslationFailureKind.RateLimited => "讯飞翻译请求受限",
            TranslationFailureKind.Timeout => "讯飞翻译请求超时",
            _ => "讯飞翻译返回错误"
        };
        var detail = string.IsNullOrWhiteSpace(safeMessage) ? string.Empty : " " + safeMessage;
        // With no message this gives, for example, "讯飞翻译鉴权失败 (10101)。".
        return new TranslationException(kind, $"{subject} ({safeCode})。{detail}".TrimEnd(), statusCode);
    }

    /// <summary>
    /// Blank codes give null so the caller can fall back to the status; listed codes map to
    /// Unauthorized or RateLimited, and any other code is BadResponse.
    /// </summary>
    private static TranslationFailureKind? MapProviderError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        if (code is "10101" or "10102" or "10103" or "10104" or "10110")
        {
            return TranslationFailureKind.Unauthorized;
        }

        if (code is "11200" or "11201" or "11202" or "11203")
        {
            return TranslationFailureKind.RateLimited;
        }

        return TranslationFailureKind.BadResponse;
    }

    /// <summary>
    /// For kinds other than the three named, the numeric status is shown, for example 502 for a Bad
    /// Gateway response.
    /// </summary>
    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        var kind = TranslationHttp.MapStatusCode(statusCode);
        var message = kind switch
        {
            TranslationFailureKind.Unauthorized => "讯飞翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "讯飞翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "讯飞翻译请求超时。",
            _ => $"讯飞翻译服务返回错误 {(int)statusCode}。"
        };
        return new TranslationException(kind, message, statusCode);
    }

    private static byte[] HmacSha256(string key, string value)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Serializes as {"common":{"app_id":…},"business":{"from":…,"to":…},"data":{"text":…}}, where
    /// text is the base64 of the UTF-8 source chunk.
    /// </summary>
    private sealed record ItransPayload(
        [property: JsonPropertyName("common")] ItransCommon Common,
        [property: JsonPropertyName("business")] ItransBusiness Business,
        [property: JsonPropertyName("data")] ItransData Data);

    private sealed record ItransCommon(
        [property: JsonPropertyName("app_id")] string AppId);

    private sealed record ItransBusiness(
        [property: JsonPropertyName("from")] string From,
        [property: JsonPropertyName("to")] string To);

    private sealed record ItransData(
        [property: JsonPropertyName("text")] string Text);
}
