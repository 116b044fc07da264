/*
 * Translates text through the Tencent Cloud machine translation TextTranslate action over HTTPS
 * and signs each request with TC3-HMAC-SHA256. The public entry points validate and trim the
 * credentials, region and target language. TranslateCoreAsync then splits the text, sends each
 * non-blank chunk through SendChunkAsync, and joins the results under one timeout that covers
 * every chunk. SendChunkAsync gets a signed request from CreateRequest and CreateAuthorization,
 * reads the capped response body, and turns Error objects or HTTP statuses into
 * TranslationException. The only instance state is the HttpClient and the TimeProvider that
 * supplies the signing time.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SnipLingo.Core.Translation;

/// <summary>
/// 腾讯云机器翻译文本翻译客户端，按 TC3-HMAC-SHA256 签名规范访问 TextTranslate。
/// </summary>
public sealed class TencentCloudTranslationClient : ITranslationClient
{
    /// <summary>
    /// Passed to TranslationTextSplitter.Split as the size limit for the chunks of a single
    /// translation.
    /// </summary>
    private const int MaxRequestCharacters = 5_500;
    /// <summary>
    /// Ceiling on the joined translation, checked before each chunk is appended so the result never
    /// grows past it.
    /// </summary>
    private const int MaxOutputCharacters = 40_000;
    /// <summary>
    /// One-mebibyte limit handed to TranslationHttp.ReadContentBytesAsync for every response body.
    /// </summary>
    private const int MaxResponseBytes = 1_048_576;
    private const string Algorithm = "TC3-HMAC-SHA256";
    private const string Service = "tmt";
    private const string Action = "TextTranslate";
    private const string ApiVersion = "2018-03-21";
    /// <summary>
    /// Used in the endpoint URI, the explicit Host header and the signed host line, so all three
    /// stay in agreement.
    /// </summary>
    private const string EndpointHost = "tmt.tencentcloudapi.com";
    /// <summary>
    /// The same string is sent as the Content-Type header and signed in the canonical headers, so
    /// any change must keep both identical.
    /// </summary>
    private const string ContentType = "application/json; charset=utf-8";
    /// <summary>
    /// Must name exactly the headers in the canonical header block of CreateAuthorization,
    /// lowercase and in the same order.
    /// </summary>
    private const string SignedHeaders = "content-type;host";
    private static readonly Uri Endpoint = new("https://" + EndpointHost + "/");
    /// <summary>
    /// A single deadline for a whole translation, shared by all of its chunks rather than applied
    /// to each chunk.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies the signing instant, so an injected provider fixes both the X-TC-Timestamp value
    /// and the resulting signature.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// 创建腾讯云机器翻译文本翻译客户端。
    /// </summary>
    /// <param name="httpClient">用于发出请求的共享或测试 HTTP 客户端。</param>
    /// <param name="timeProvider">可选的签名时间提供方；默认使用系统 UTC 时间。</param>
    public TencentCloudTranslationClient(HttpClient httpClient, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// 获取该客户端支持的翻译渠道。
    /// </summary>
    public TranslationProviderKind ProviderKind => TranslationProviderKind.TencentCloud;

    /// <summary>
    /// 将文本从源语言翻译为指定目标语言。
    /// </summary>
    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // A provider of another kind throws here, whereas the matching TestConnectionAsync
        // overload reports a failed result instead.
        if (provider is not TencentCloudTranslationProvider tencentCloudProvider)
        {
            throw new ArgumentException("腾讯云客户端需要腾讯云翻译配置。", nameof(provider));
        }

        return TranslateAsync(tencentCloudProvider, request, cancellationToken);
    }

    /// <summary>
    /// 使用固定无害文本验证当前配置是否能连通腾讯云翻译服务。
    /// </summary>
    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        if (provider is not TencentCloudTranslationProvider tencentCloudProvider)
        {
            // Reports the wrong provider kind as BadResponse so connection tests never throw for
            // it.
            return Task.FromResult(new ConnectionTestResult(
                false,
                TranslationFailureKind.BadResponse,
                "腾讯云客户端需要腾讯云翻译配置。",
                null));
        }

        return TestConnectionAsync(tencentCloudProvider, cancellationToken);
    }

    /// <summary>
    /// 将文本从源语言翻译为指定目标语言。
    /// </summary>
    /// <param name="provider">已校验的腾讯云翻译渠道配置。</param>
    /// <param name="request">要翻译的源文本、目标语言以及可选术语提示。</param>
    /// <param name="cancellationToken">在任何渠道级翻译超时之外，用于取消翻译请求的令牌。</param>
    /// <returns>来自腾讯云翻译服务的目标文本。</returns>
    public Task<string> TranslateAsync(
        TencentCloudTranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);

        // Validation runs synchronously in this non-async method, so bad configuration throws
        // ArgumentException straight from the call and no request is started.
        var secretId = ValidateCredential(provider.SecretId, nameof(provider.SecretId));
        var secretKey = ValidateCredential(provider.SecretKey, nameof(provider.SecretKey));
        var region = ValidateRegion(provider.Region);
        var targetLanguage = NormalizeTargetLanguage(request.TargetLanguage);
        return TranslateCoreAsync(
            secretId,
            secretKey,
            region,
            request.Text,
            targetLanguage,
            cancellationToken);
    }

    /// <summary>
    /// 将文本从源语言翻译为指定目标语言。
    /// </summary>
    /// <param name="provider">已校验的腾讯云翻译渠道配置。</param>
    /// <param name="text">要翻译的源文本。</param>
    /// <param name="targetLanguage">接口要求的目标语言代码。</param>
    /// <param name="cancellationToken">在任何渠道级翻译超时之外，用于取消翻译请求的令牌。</param>
    /// <returns>来自腾讯云翻译服务的目标文本。</returns>
    public Task<string> TranslateAsync(
        TencentCloudTranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        return TranslateAsync(provider, new TranslationRequest(text, targetLanguage), cancellationToken);
    }

    /// <summary>
    /// 使用固定无害文本验证当前配置是否能连通腾讯云翻译服务。
    /// </summary>
    /// <param name="provider">已校验的腾讯云翻译渠道配置。</param>
    /// <param name="cancellationToken">用于取消测试请求的令牌。</param>
    /// <returns>不包含凭据或可重试网络内容的不可变连接结果。</returns>
    public async Task<ConnectionTestResult> TestConnectionAsync(
        TencentCloudTranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only whether the call succeeds matters, so the translated sample is discarded.
            _ = await TranslateAsync(
                    provider,
                    new TranslationRequest("连接测试", "en"),
                    cancellationToken)
                .ConfigureAwait(false);
            return new ConnectionTestResult(true);
        }
        catch (TranslationException exception)
        {
            return new ConnectionTestResult(
                false,
                exception.FailureKind,
                exception.Message,
                null);
        }
        catch (ArgumentException exception)
        {
            // ArgumentException here comes from validation, such as a blank credential, a
            // malformed region or an empty target language, and is reported as BadResponse.
            return new ConnectionTestResult(false, TranslationFailureKind.BadResponse, exception.Message, null);
        }
    }

    private async Task<string> TranslateCoreAsync(
        string secretId,
        string secretKey,
        string region,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        // The linked source cancels on either the caller's token or the timeout; the filter on the
        // cancellation catch below tells the two apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);
        try
        {
            var translatedText = new StringBuilder(text.Length);
            foreach (var textChunk in TranslationTextSplitter.Split(text, MaxRequestCharacters))
            {
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Whitespace-only chunks are copied verbatim without a request, which keeps blank
                // separators and avoids SendChunkAsync rejecting a blank translation.
                if (string.IsNullOrWhiteSpace(textChunk))
                {
                    translatedText.Append(textChunk);
                    continue;
                }

                var translatedChunk = await SendChunkAsync(
                        secretId,
                        secretKey,
                        region,
                        textChunk,
                        targetLanguage,
                        timeoutSource.Token)
                    .ConfigureAwait(false);
                timeoutSource.Token.ThrowIfCancellationRequested();

                // Example: 39,000 characters already joined plus a 1,500-character chunk gives
                // 40,500, which exceeds 40,000, so the whole call fails and no partial text is
                // returned.
                if (translatedText.Length + translatedChunk.Length > MaxOutputCharacters)
                {
                    throw new TranslationException(
                        TranslationFailureKind.BadResponse,
                        $"译文超过 {MaxOutputCharacters:N0} 个字符，已停止显示。");
                }

                translatedText.Append(translatedChunk);
            }

            return translatedText.ToString();
        }
        catch (TranslationException)
        {
            // Lets failures that are already classified pass through before the broader catches
            // below can rewrap them.
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TranslationException(TranslationFailureKind.Timeout, "翻译请求超时。", null, exception);
        }
        catch (HttpRequestException exception)
        {
            // Transport failures become Network failures and keep any status code the exception
            // carries.
            throw new TranslationException(
                TranslationFailureKind.Network,
                CreateNetworkMessage("无法连接腾讯云翻译服务。", exception),
                exception.StatusCode,
                exception);
        }
        catch (JsonException exception)
        {
            // Handles JSON errors that SendChunkAsync did not convert itself, for which no status
            // code is at hand.
            throw TranslationHttp.InvalidJson("腾讯云", null, exception);
        }
    }

    private static string CreateNetworkMessage(string prefix, HttpRequestException exception)
    {
        // Prefers the inner exception's message and falls back to the outer one; a blank detail
        // leaves the prefix alone.
        var detail = exception.InnerException?.Message ?? exception.Message;
        return string.IsNullOrWhiteSpace(detail) ? prefix : prefix + " " + detail;
    }

    private async Task<string> SendChunkAsync(
        string secretId,
        string secretKey,
        string region,
        string sourceText,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        // "auto" is passed as the source language, so the request names only the target.
        var requestBody = new TextTranslateRequest(sourceText, "auto", targetLanguage, 0);
        // Serialized once, because these exact bytes are both hashed into the signature and sent
        // as the body. With default options the record's property names become the JSON field
        // names unchanged.
        var payloadBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(requestBody);
        using var request = CreateRequest(payloadBytes, secretId, secretKey, region);
        // ResponseHeadersRead defers reading the body, so it is read afterwards through the
        // size-capped helper.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var responseBytes = await TranslationHttp.ReadContentBytesAsync(
                response.Content,
                MaxResponseBytes,
                "腾讯云",
                cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        if (!response.IsSuccessStatusCode)
        {
            // A parsable Error object gives a code-specific message; otherwise only the HTTP
            // status is reported.
            if (TryReadProviderError(responseBytes, out var code, out var message))
            {
                throw CreateProviderException(code, message, response.StatusCode, secretId, secretKey);
            }

            throw CreateStatusException(response.StatusCode);
        }

        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            if (!document.RootElement.TryGetProperty("Response", out var responseElement) ||
                responseElement.ValueKind != JsonValueKind.Object)
            {
                throw TranslationHttp.InvalidResponse("腾讯云", response.StatusCode);
            }

            // A success status can still carry Response.Error, so it is checked before TargetText
            // is read. No status code is passed, so the failure kind comes from the error code
            // alone or from mapping a null status.
            if (TryReadProviderError(responseElement, out var code, out var message))
            {
                throw CreateProviderException(code, message, null, secretId, secretKey);
            }

            if (!responseElement.TryGetProperty("TargetText", out var translatedTextElement) ||
                translatedTextElement.ValueKind != JsonValueKind.String)
            {
                throw TranslationHttp.InvalidResponse("腾讯云", response.StatusCode);
            }

            var translatedText = translatedTextElement.GetString() ?? string.Empty;
            // An empty or whitespace translation counts as BadResponse rather than being returned
            // as a result.
            if (string.IsNullOrWhiteSpace(translatedText))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "腾讯云翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return translatedText;
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson("腾讯云", response.StatusCode, exception);
        }
    }

    private HttpRequestMessage CreateRequest(
        byte[] payloadBytes,
        string secretId,
        string secretKey,
        string region)
    {
        // Both the timestamp and the signing date come from this one instant, so the
        // X-TC-Timestamp header and the credential scope date agree.
        var now = _timeProvider.GetUtcNow().ToUniversalTime();
        var timestamp = now.ToUnixTimeSeconds();
        var authorization = CreateAuthorization(payloadBytes, secretId, secretKey, now, timestamp);
        var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new ByteArrayContent(payloadBytes),
        };
        // Added without validation so the header keeps exactly the string that was signed.
        request.Content.Headers.TryAddWithoutValidation("Content-Type", ContentType);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        TranslationHttp.SetUserAgent(request);
        // Set explicitly to match the host line included in the signature.
        request.Headers.Host = EndpointHost;
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        request.Headers.TryAddWithoutValidation("X-TC-Action", Action);
        request.Headers.TryAddWithoutValidation(
            "X-TC-Timestamp",
            timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-TC-Version", ApiVersion);
        request.Headers.TryAddWithoutValidation("X-TC-Region", region);
        return request;
    }

    private static string CreateAuthorization(
        byte[] payloadBytes,
        string secretId,
        string secretKey,
        DateTimeOffset now,
        long timestamp)
    {
        // The UTC calendar date of the timestamp; the scope takes the form
        // yyyy-MM-dd/tmt/tc3_request.
        var date = now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var credentialScope = date + "/" + Service + "/tc3_request";
        const string canonicalHeaders = "content-type:" + ContentType + "\nhost:" + EndpointHost + "\n";
        var hashedPayload = Sha256Hex(payloadBytes);
        // The parts are the method, the path "/", an empty query string, the canonical headers
        // (each ending in a newline), the signed header list and the lowercase hex SHA-256 of the
        // payload.
        var canonicalRequest = "POST\n/\n\n" + canonicalHeaders + "\n" + SignedHeaders + "\n" + hashedPayload;
        var stringToSign = Algorithm + "\n" +
            timestamp.ToString(CultureInfo.InvariantCulture) + "\n" +
            credentialScope + "\n" +
            Sha256Hex(Encoding.UTF8.GetBytes(canonicalRequest));

        // Declared outside the try block so the finally block can clear whichever keys were
        // created, even if a later step throws.
        byte[]? tc3Key = null;
        byte[]? secretDate = null;
        byte[]? secretService = null;
        byte[]? secretSigning = null;
        try
        {
            // Key chain: "TC3" plus the secret key signs the date, that result signs the service,
            // and that result signs "tc3_request"; the final key then signs stringToSign.
            tc3Key = Encoding.UTF8.GetBytes("TC3" + secretKey);
            secretDate = HmacSha256(tc3Key, date);
            secretService = HmacSha256(secretDate, Service);
            secretSigning = HmacSha256(secretService, "tc3_request");
            var signatureHex = ToLowerHex(HmacSha256(secretSigning, stringToSign));
            return $"{Algorithm} Credential={secretId}/{credentialScope}, "
                + $"SignedHeaders={SignedHeaders}, Signature={signatureHex}";
        }
        finally
        {
            // Clears the derived key bytes; the secretKey string itself is immutable and is not
            // cleared.
            Zero(tc3Key);
            Zero(secretDate);
            Zero(secretService);
            Zero(secretSigning);
        }
    }

    /// <summary>
    /// Returns the trimmed value. A null or whitespace-only value throws with one shared message
    /// for both credentials, and any control character, such as an embedded newline, is rejected
    /// because the value goes into the Authorization header.
    /// </summary>
    private static string ValidateCredential(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("腾讯云 SecretId 和 SecretKey 不能为空。", parameterName);
        }

        var normalized = value.Trim();
        if (normalized.Any(char.IsControl))
        {
            throw new ArgumentException("腾讯云凭据格式无效。", parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// After trimming, only ASCII letters, digits and hyphens are accepted, since the value is sent
    /// as the X-TC-Region header; the exception names the parameter "region".
    /// </summary>
    private static string ValidateRegion(string? region)
    {
        if (string.IsNullOrWhiteSpace(region))
        {
            throw new ArgumentException("腾讯云地域不能为空。", nameof(region));
        }

        var normalized = region.Trim();
        if (normalized.Any(static character =>
                character is not (>= 'A' and <= 'Z') and not (>= 'a' and <= 'z') and not (>= '0' and <= '9')
                    and not '-'))
        {
            throw new ArgumentException("腾讯云地域格式无效。", nameof(region));
        }

        return normalized;
    }

    /// <summary>
    /// Matching is done on the trimmed, lowercased value, but unknown values are returned trimmed
    /// with their casing intact. Example: " EN-GB " becomes "en-gb" and maps to "en", while "Vi"
    /// passes through as "Vi".
    /// </summary>
    private static string NormalizeTargetLanguage(string targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            throw new ArgumentException("目标语言不能为空。", nameof(targetLanguage));
        }

        var normalized = targetLanguage.Trim();
        return normalized.ToLowerInvariant() switch
        {
            "zh" or "zh-cn" or "zh-hans" or "chinese" or "简体中文" => "zh",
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

    /// <summary>
    /// Used for non-success statuses; a body that is not JSON, or that lacks Response, yields false
    /// so the caller falls back to a status-only error.
    /// </summary>
    private static bool TryReadProviderError(byte[] responseBytes, out string? code, out string? message)
    {
        code = null;
        message = null;
        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            if (!document.RootElement.TryGetProperty("Response", out var response))
            {
                return false;
            }

            return TryReadProviderError(response, out code, out message);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires Response and Error to be objects and returns true when at least one of Code or
    /// Message is a non-blank string; non-string values are ignored.
    /// </summary>
    private static bool TryReadProviderError(JsonElement response, out string? code, out string? message)
    {
        code = null;
        message = null;
        if (response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("Error", out var error) ||
            error.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (error.TryGetProperty("Code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String)
        {
            code = codeElement.GetString();
        }

        if (error.TryGetProperty("Message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String)
        {
            message = messageElement.GetString();
        }

        return !string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(message);
    }

    private static TranslationException CreateProviderException(
        string? code,
        string? message,
        HttpStatusCode? statusCode,
        string secretId,
        string secretKey)
    {
        // A non-blank code always maps to a kind, so status mapping applies only when the code is
        // missing or blank.
        var failureKind = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        // Both texts are passed through TranslationHttp.Redact with both credentials, and a null
        // result for the code is shown as "UnknownError".
        var safeCode = TranslationHttp.Redact(code, secretId, secretKey) ?? "UnknownError";
        var safeMessage = TranslationHttp.Redact(message, secretId, secretKey);
        var prefix = failureKind switch
        {
            TranslationFailureKind.Unauthorized => "腾讯云翻译鉴权失败",
            TranslationFailureKind.RateLimited => "腾讯云翻译请求受限",
            TranslationFailureKind.Timeout => "腾讯云翻译请求超时",
            _ => "腾讯云翻译返回错误",
        };
        var details = string.IsNullOrWhiteSpace(safeMessage) ? string.Empty : " " + safeMessage;
        // With no details this gives, for example, "腾讯云翻译鉴权失败 (AuthFailure)。".
        return new TranslationException(failureKind, $"{prefix} ({safeCode})。{details}".TrimEnd(), statusCode);
    }

    private static TranslationFailureKind? MapProviderError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // The checks run in order: authorization, then limits, then timeout. A code containing
        // both "Credential" and "Timeout" therefore maps to Unauthorized.
        if (code.StartsWith("AuthFailure", StringComparison.OrdinalIgnoreCase) ||
            code.Equals("UnauthorizedOperation", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("Credential", StringComparison.OrdinalIgnoreCase))
        {
            return TranslationFailureKind.Unauthorized;
        }

        if (code.StartsWith("RequestLimitExceeded", StringComparison.OrdinalIgnoreCase) ||
            code.StartsWith("LimitExceeded", StringComparison.OrdinalIgnoreCase) ||
            code.Equals("FailedOperation.NoFreeAmount", StringComparison.OrdinalIgnoreCase))
        {
            return TranslationFailureKind.RateLimited;
        }

        if (code.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
        {
            return TranslationFailureKind.Timeout;
        }

        // Any other non-blank code is treated as BadResponse.
        return TranslationFailureKind.BadResponse;
    }

    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        var failureKind = TranslationHttp.MapStatusCode(statusCode);
        var message = failureKind switch
        {
            TranslationFailureKind.Unauthorized => "腾讯云翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "腾讯云翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "腾讯云翻译请求超时。",
            _ => $"腾讯云翻译服务返回错误 {(int)statusCode}。",
        };
        return new TranslationException(failureKind, message, statusCode);
    }

    private static string Sha256Hex(byte[] value) => ToLowerHex(SHA256.HashData(value));

    private static byte[] HmacSha256(byte[] key, string value)
    {
        // A fresh HMAC instance is created for each key and disposed after one hash.
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase digits, which are lowercased here for the signature
    /// format.
    /// </summary>
    private static string ToLowerHex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();

    private static void Zero(byte[]? value)
    {
        if (value is not null)
        {
            CryptographicOperations.ZeroMemory(value);
        }
    }

    /// <summary>
    /// These property names form the JSON request fields, so renaming one changes the request sent.
    /// </summary>
    private sealed record TextTranslateRequest(string SourceText, string Source, string Target, long ProjectId);
}
