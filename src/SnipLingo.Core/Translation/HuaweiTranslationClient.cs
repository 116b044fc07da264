/*
 * Translates text through the Huawei Cloud machine translation endpoint and signs each HTTP
 * request with an HMAC-SHA256 signature. The public TranslateAsync overloads check the provider
 * type and validate the credentials, region and target language. TranslateCoreAsync then splits
 * the text with TranslationTextSplitter, using 2000 as the limit, and sends each non-blank chunk
 * through SendChunkAsync. It joins the results under one linked 20-second timeout. SendChunkAsync
 * builds and signs the canonical request, posts it, and returns either the translated_text field
 * or a TranslationException built from the provider's error. TestConnectionAsync runs a short
 * fixed translation and turns any failure into a ConnectionTestResult.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Translation;

public sealed class HuaweiTranslationClient : ITranslationClient
{
    /// <summary>
    /// One deadline covers the whole call, with all of its chunks, not each chunk separately.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private const int MaxRequestCharacters = 2000;
    /// <summary>
    /// Caps the joined translation, so a long text whose chunks each succeed can still fail once
    /// the running total passes this size.
    /// </summary>
    private const int MaxOutputCharacters = 40000;

    /// <summary>
    /// Passed to the TranslationHttp helpers as the label for their error messages.
    /// </summary>
    private const string ServicePrefix = "华为云";
    /// <summary>
    /// Appears both in the string to sign and in the Authorization header, so the two always name
    /// the same scheme.
    /// </summary>
    private const string Algorithm = "SDK-HMAC-SHA256";
    private readonly HttpClient _httpClient;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// The HttpClient is stored and used but never disposed here, so the caller owns its lifetime.
    /// The time provider defaults to the system clock and supplies every signing timestamp.
    /// </summary>
    public HuaweiTranslationClient(HttpClient httpClient, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.HuaweiCloud;

    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // An unsuitable provider makes this overload throw, while the matching TestConnectionAsync
        // overload returns a failed result instead.
        if (provider is not HuaweiTranslationProvider huawei)
        {
            throw new ArgumentException("华为云客户端需要华为云机器翻译配置。", nameof(provider));
        }

        return TranslateAsync(huawei, request, cancellationToken);
    }

    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        if (provider is not HuaweiTranslationProvider huawei)
        {
            return Task.FromResult(new ConnectionTestResult(
                false,
                TranslationFailureKind.BadResponse,
                "华为云客户端需要华为云机器翻译配置。"));
        }

        return TestConnectionAsync(huawei, cancellationToken);
    }

    /// <summary>
    /// Not async, so validation failures throw straight from the call rather than from the returned
    /// task. Credentials and region are trimmed before use.
    /// </summary>
    public Task<string> TranslateAsync(
        HuaweiTranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);

        var accessKey = ValidateCredential(provider.AccessKey, nameof(provider.AccessKey));
        var secretKey = ValidateCredential(provider.SecretKey, nameof(provider.SecretKey));
        var projectId = ValidateCredential(provider.ProjectId, nameof(provider.ProjectId));
        var region = ValidateRegion(provider.Region);

        return TranslateCoreAsync(accessKey, secretKey, projectId, region, request, cancellationToken);
    }

    public Task<string> TranslateAsync(
        HuaweiTranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        return TranslateAsync(provider, new TranslationRequest(text, targetLanguage), cancellationToken);
    }

    public async Task<ConnectionTestResult> TestConnectionAsync(
        HuaweiTranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        // ArgumentNullException derives from ArgumentException, so a null provider also yields a
        // failed result. Cancellation by the caller is not caught and propagates.
        try
        {
            await TranslateAsync(provider, new TranslationRequest("连接测试", "en"), cancellationToken).ConfigureAwait(false);
            return new ConnectionTestResult(true);
        }
        catch (TranslationException error)
        {
            return new ConnectionTestResult(false, error.FailureKind, error.Message);
        }
        catch (ArgumentException error)
        {
            return new ConnectionTestResult(false, TranslationFailureKind.BadResponse, error.Message);
        }
    }

    private async Task<string> TranslateCoreAsync(
        string accessKey,
        string secretKey,
        string projectId,
        string region,
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // Linking the caller's token lets either the caller or the 20-second timer stop the work;
        // the exception filter below tells the two apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        try
        {
            var target = NormalizeTargetLanguage(request.TargetLanguage);
            var translated = new StringBuilder(request.Text.Length);

            foreach (var chunk in TranslationTextSplitter.Split(request.Text, MaxRequestCharacters))
            {
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Blank chunks are appended as they are, with no request, so whitespace between
                // pieces survives in the output.
                if (string.IsNullOrWhiteSpace(chunk))
                {
                    translated.Append(chunk);
                    continue;
                }

                var piece = await SendChunkAsync(
                    accessKey,
                    secretKey,
                    projectId,
                    region,
                    chunk,
                    target,
                    timeoutSource.Token).ConfigureAwait(false);
                timeoutSource.Token.ThrowIfCancellationRequested();
                // For example, 39,500 characters already translated plus a 600-character piece
                // gives 40,100, which is over the cap, so the method throws instead of appending.
                if (translated.Length + piece.Length > MaxOutputCharacters)
                {
                    throw new TranslationException(
                        TranslationFailureKind.BadResponse,
                        $"译文超过 {MaxOutputCharacters:N0} 个字符，已停止显示。");
                }

                translated.Append(piece);
            }

            return translated.ToString();
        }
        catch (TranslationException)
        {
            throw;
        }
        catch (OperationCanceledException error) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TranslationException(TranslationFailureKind.Timeout, "翻译请求超时。", null, error);
        }
        catch (HttpRequestException error)
        {
            // The inner exception usually carries the more specific socket or TLS detail, so it is
            // preferred when present.
            var detail = error.InnerException?.Message ?? error.Message;
            throw new TranslationException(
                TranslationFailureKind.Network,
                string.IsNullOrWhiteSpace(detail) ? "无法连接华为云翻译服务。" : $"无法连接华为云翻译服务。 {detail}",
                error.StatusCode,
                error);
        }
        catch (JsonException error)
        {
            throw TranslationHttp.InvalidJson(ServicePrefix, null, error);
        }
    }

    private async Task<string> SendChunkAsync(
        string accessKey,
        string secretKey,
        string projectId,
        string region,
        string sourceText,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        // The region was checked to be ASCII letters, digits and hyphens only, so it forms a valid
        // host label.
        var host = $"nlp-ext.{region}.myhuaweicloud.com";
        // The project id is escaped because it becomes a path segment. The same escaped path is
        // signed (with the gateway's trailing "/"), so the signed path and the request URI match.
        var path = $"/v1/{Uri.EscapeDataString(projectId)}/machine-translation/text-translation";
        var uri = new Uri(string.Concat("https://", host, path));

        // The gateway takes the UTC time in the basic ISO 8601 form, for example
        // "20261213T101459Z", formatted with the invariant culture.
        var timestamp = _timeProvider.GetUtcNow()
            .ToUniversalTime()
            .ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // This yields "application/json; charset=utf-8". The same string is signed and then sent,
        // so the header value matches the signature.
        var contentType = new MediaTypeHeaderValue("application/json", "utf-8").ToString();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new TextTranslationPayload(
            sourceText,
            "auto",
            targetLanguage));
        // Header names are lowercase and in alphabetical order, each line ending in a newline.
        // This block must stay in step with signedHeaders and with the headers actually sent.
        var canonicalHeaders = $"content-type:{contentType}\n" +
            $"host:{host}\n" +
            $"x-sdk-date:{timestamp}\n";
        var signedHeaders = "content-type;host;x-sdk-date";
        // The canonical request is method, path, an empty query string, the header block, the
        // signed header list, and the lowercase hex SHA-256 of the exact payload bytes sent.
        // Serializing the payload again would risk a body that no longer matches this hash.
        // The signed path ends with "/", as the gateway adds one when the path lacks it.
        var canonicalRequest = $"POST\n{path}/\n\n{canonicalHeaders}\n{signedHeaders}\n" +
            ToLowerHex(SHA256.HashData(payload));
        // The string to sign is the algorithm name, the same timestamp, and the lowercase hex
        // SHA-256 of the canonical request, each on its own line.
        var stringToSign = $"{Algorithm}\n{timestamp}\n" +
            ToLowerHex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));
        // The raw secret key is the HMAC key; no derived signing key is used.
        var signature = ToLowerHex(HmacSha256(secretKey, stringToSign));
        var authorization =
            $"{Algorithm} Access={accessKey}, SignedHeaders={signedHeaders}, Signature={signature}";

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new ByteArrayContent(payload)
        };
        // TryAddWithoutValidation sends the exact signed string. Validation or reformatting could
        // change the value and break the signature.
        request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The date header must carry the same timestamp that went into the canonical headers and
        // the string to sign.
        request.Headers.TryAddWithoutValidation("X-Sdk-Date", timestamp);
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        TranslationHttp.SetUserAgent(request);

        // ResponseHeadersRead returns once the headers arrive, and the body is then read under the
        // MaxResponseBytes limit.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var responseBytes = await TranslationHttp.ReadContentBytesAsync(
            response.Content,
            TranslationHttp.MaxResponseBytes,
            ServicePrefix,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // A structured provider error is preferred because its code gives a finer failure kind;
        // otherwise the failure kind comes only from the HTTP status.
        if (!response.IsSuccessStatusCode)
        {
            if (TryReadProviderError(responseBytes, out var providerCode, out var providerMessage))
            {
                throw CreateProviderException(
                    providerCode,
                    providerMessage,
                    response.StatusCode,
                    accessKey,
                    secretKey,
                    projectId);
            }

            throw CreateStatusException(response.StatusCode);
        }

        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            var root = document.RootElement;
            // A success response counts as valid only when it is a JSON object with a string
            // translated_text; other shapes are reported as an invalid response.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("translated_text", out var textElement) ||
                textElement.ValueKind != JsonValueKind.String)
            {
                throw TranslationHttp.InvalidResponse(ServicePrefix, response.StatusCode);
            }

            var translatedText = textElement.GetString() ?? string.Empty;
            // A blank translation counts as a failure rather than an empty result.
            if (string.IsNullOrWhiteSpace(translatedText))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "华为云翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return translatedText;
        }
        catch (JsonException error)
        {
            throw TranslationHttp.InvalidJson(ServicePrefix, response.StatusCode, error);
        }
    }

    /// <summary>
    /// Control characters are rejected because these values end up in newline-separated signing
    /// text, in the Authorization header and in the URL path.
    /// </summary>
    private static string ValidateCredential(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("华为云 AK/SK 和 ProjectId 不能为空。", parameterName);
        }

        var trimmed = value.Trim();
        if (trimmed.Any(character => char.IsControl(character)))
        {
            throw new ArgumentException("华为云凭据格式无效。", parameterName);
        }

        return trimmed;
    }

    /// <summary>
    /// For example, "ap-southeast-1" passes, but "a.b" or "a/b" is rejected, since the region is
    /// placed directly into the host name.
    /// </summary>
    private static string ValidateRegion(string region)
    {
        if (string.IsNullOrWhiteSpace(region))
        {
            throw new ArgumentException("华为云地域不能为空。", nameof(region));
        }

        var trimmed = region.Trim();
        if (trimmed.Any(character => character is not (>= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '-')))
        {
            throw new ArgumentException("华为云地域格式无效。", nameof(region));
        }

        return trimmed;
    }

    /// <summary>
    /// Input is trimmed and lowercased only for matching. For example, " EN-US " becomes "en",
    /// while an unknown "pt-BR" is passed on trimmed with its original case.
    /// </summary>
    private static string NormalizeTargetLanguage(string targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            throw new ArgumentException("目标语言不能为空。", nameof(targetLanguage));
        }

        return targetLanguage.Trim().ToLowerInvariant() switch
        {
            "zh" or "zh-cn" or "zh-hans" or "chinese" or "简体中文" => "zh",
            "zh-tw" or "zh-hant" or "繁体中文" or "traditional chinese" => "zh-tw",
            "en" or "en-us" or "en-gb" or "english" => "en",
            "ja" or "ja-jp" or "japanese" or "日本語" => "ja",
            "ko" or "ko-kr" or "한국어" or "korean" => "ko",
            "fr" or "fr-fr" or "français" or "french" => "fr",
            "de" or "de-de" or "deutsch" or "german" => "de",
            "es" or "es-es" or "spanish" or "español" => "es",
            "ru" or "ru-ru" or "russian" or "русский" => "ru",
            _ => targetLanguage.Trim()
        };
    }

    /// <summary>
    /// The method returns true only when error_code is a string and either the code or the message
    /// is non-blank. A non-JSON body, or a body without a string error_code, returns false even if
    /// it has error_msg.
    /// </summary>
    private static bool TryReadProviderError(byte[] responseBytes, out string? code, out string? message)
    {
        code = null;
        message = null;

        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("error_code", out var codeElement) ||
                codeElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            code = codeElement.GetString();
            if (root.TryGetProperty("error_msg", out var messageElement) &&
                messageElement.ValueKind == JsonValueKind.String)
            {
                message = messageElement.GetString();
            }

            return !string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(message);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The code and message are passed through TranslationHttp.Redact along with the three
    /// credentials before they reach the exception text. If the redacted code is null,
    /// "UnknownError" stands in for it.
    /// </summary>
    private static TranslationException CreateProviderException(
        string? code,
        string? message,
        HttpStatusCode? statusCode,
        string accessKey,
        string secretKey,
        string projectId)
    {
        // The status code decides the failure kind only when the provider code is blank, since
        // MapProviderError returns null in that case alone.
        var failureKind = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        var safeCode = TranslationHttp.Redact(code, accessKey, secretKey, projectId) ?? "UnknownError";
        var safeMessage = TranslationHttp.Redact(message, accessKey, secretKey, projectId);
        var prefix = failureKind switch
        {
            TranslationFailureKind.Unauthorized => "华为云翻译鉴权失败",
            TranslationFailureKind.RateLimited => "华为云翻译请求受限",
            TranslationFailureKind.Timeout => "华为云翻译请求超时",
            _ => "华为云翻译返回错误"
        };
        var detail = string.IsNullOrWhiteSpace(safeMessage) ? string.Empty : $" {safeMessage}";
        // The result reads as the prefix, the code in parentheses, then the message if there is
        // one. TrimEnd removes trailing whitespace when the message is blank.
        return new TranslationException(failureKind, $"{prefix} ({safeCode})。{detail}".TrimEnd(), statusCode);
    }

    /// <summary>
    /// Order matters: a code containing both "AUTH" and "LIMIT" maps to Unauthorized. Any non-blank
    /// code that matches none of the substrings, such as "XYZ.1234", becomes BadResponse.
    /// </summary>
    private static TranslationFailureKind? MapProviderError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        if (code.Equals("APIGW.0301", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("AUTH", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("SIGNATURE", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("TOKEN", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("CREDENTIAL", StringComparison.OrdinalIgnoreCase))
        {
            return TranslationFailureKind.Unauthorized;
        }

        if (code.Contains("LIMIT", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("THROTTLING", StringComparison.OrdinalIgnoreCase))
        {
            return TranslationFailureKind.RateLimited;
        }

        return TranslationFailureKind.BadResponse;
    }

    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        var failureKind = TranslationHttp.MapStatusCode(statusCode);
        // Only the default case shows the numeric status, for example 502.
        var message = failureKind switch
        {
            TranslationFailureKind.Unauthorized => "华为云翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "华为云翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "华为云翻译请求超时。",
            _ => $"华为云翻译服务返回错误 {(int)statusCode}。"
        };
        return new TranslationException(failureKind, message, statusCode);
    }

    private static string ToLowerHex(byte[] value)
    {
        // Convert.ToHexString produces uppercase, and the signing text uses lowercase hex, so a
        // 32-byte SHA-256 digest becomes 64 lowercase characters.
        return Convert.ToHexString(value).ToLowerInvariant();
    }

    private static byte[] HmacSha256(string key, string value)
    {
        // Both the key and the message are encoded as UTF-8 before hashing.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Serialized with the JSON names text, from and to. This client always sends "auto" as the
    /// source language.
    /// </summary>
    private sealed record TextTranslationPayload(
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("from")] string Source,
        [property: JsonPropertyName("to")] string Target);
}
