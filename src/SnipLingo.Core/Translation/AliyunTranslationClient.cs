/*
 * Translates text through the cloud machine-translation service's signed RPC-style endpoint, and
 * reports service, network, timeout and parsing failures as TranslationException with a failure
 * kind. The public entry points check the provider type, trim and validate the credentials and
 * region, then hand off to TranslateCoreAsync. TranslateCoreAsync splits the text using 2,000
 * characters as the per-request limit, sends each non-blank chunk in order through SendChunkAsync,
 * and joins the results under one shared timeout and an output cap. SendChunkAsync signs the
 * sorted, escaped parameters with HMAC-SHA1, posts them as a form and extracts either the
 * translation or a provider error. Error codes and HTTP statuses are mapped to failure kinds, and
 * provider text passes through a redaction helper with the credentials before it reaches an
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SnipLingo.Core.Translation;

/// <summary>
/// Alibaba Cloud Machine Translation client using the General API 2018-10-12.
/// </summary>
public sealed class AliyunTranslationClient : ITranslationClient
{
    /// <summary>
    /// Fixed host for every request; the configured region only travels as the RegionId parameter
    /// and never changes this URL.
    /// </summary>
    private static readonly Uri Endpoint = new("https://mt.cn-hangzhou.aliyuncs.com/");
    /// <summary>
    /// One budget for the whole translation, not per chunk: the linked source in TranslateCoreAsync
    /// is created once and spans all chunk requests.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Passed to TranslationTextSplitter as the per-request size, so long text becomes several
    /// sequential calls.
    /// </summary>
    private const int MaxRequestCharacters = 2000;
    /// <summary>
    /// Cap on the combined translated text across all chunks, checked before each part is appended.
    /// </summary>
    private const int MaxOutputCharacters = 40_000;
    private const string Action = "TranslateGeneral";
    private const string ApiVersion = "2018-10-12";
    /// <summary>
    /// Service label handed to the shared TranslationHttp helpers for their error messages.
    /// </summary>
    private const string ServicePrefix = "阿里云";
    private readonly HttpClient _httpClient;
    private readonly TimeProvider _timeProvider;
    private readonly Func<string> _nonceFactory;

    /// <summary>
    /// The clock and nonce source can be injected so signed requests are repeatable; they default
    /// to the system clock and a random GUID nonce, while the HttpClient is required.
    /// </summary>
    public AliyunTranslationClient(
        HttpClient httpClient,
        TimeProvider? timeProvider = null,
        Func<string>? nonceFactory = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _nonceFactory = nonceFactory ?? CreateNonce;
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.Aliyun;

    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // A provider of another type makes this throw ArgumentException at the call itself,
        // because the method is not async and the throw expression runs before any Task exists.
        return provider is AliyunTranslationProvider aliyun
            ? TranslateAsync(aliyun, request, cancellationToken)
            : throw new ArgumentException("阿里云客户端需要阿里云机器翻译配置。", nameof(provider));
    }

    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        // Unlike TranslateAsync, a provider of the wrong type is reported as a failed result with
        // BadResponse instead of an exception.
        return provider is AliyunTranslationProvider aliyun
            ? TestConnectionAsync(aliyun, cancellationToken)
            : Task.FromResult(new ConnectionTestResult(
                false,
                TranslationFailureKind.BadResponse,
                "阿里云客户端需要阿里云机器翻译配置。"));
    }

    public Task<string> TranslateAsync(
        AliyunTranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any network work and throws synchronously, since only
        // TranslateCoreAsync is async; trimmed values are what get signed and sent.
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);

        var accessKeyId = ValidateCredential(provider.AccessKeyId, nameof(provider.AccessKeyId));
        var accessKeySecret = ValidateCredential(provider.AccessKeySecret, nameof(provider.AccessKeySecret));
        var region = ValidateRegion(provider.Region);
        return TranslateCoreAsync(accessKeyId, accessKeySecret, region, request, cancellationToken);
    }

    public Task<string> TranslateAsync(
        AliyunTranslationProvider provider,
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
    /// Checks connectivity by translating a short fixed sample into English, so success means
    /// signing, transport, parsing and a non-blank translation all worked.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(
        AliyunTranslationProvider provider,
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
            return new ConnectionTestResult(false, TranslationFailureKind.BadResponse, exception.Message);
        }
    }

    private async Task<string> TranslateCoreAsync(
        string accessKeyId,
        string accessKeySecret,
        string region,
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // Linking to the caller's token lets both the caller and the 20-second timer stop every
        // chunk request through one token.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        try
        {
            var targetLanguage = NormalizeTargetLanguage(request.TargetLanguage);
            // The source length is only a starting capacity; translations may be longer or
            // shorter.
            var translated = new StringBuilder(request.Text.Length);

            foreach (var chunk in TranslationTextSplitter.Split(request.Text, MaxRequestCharacters))
            {
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Blank chunks are copied through unchanged without a request, keeping spacing
                // between translated parts and avoiding calls for empty input.
                if (string.IsNullOrWhiteSpace(chunk))
                {
                    translated.Append(chunk);
                    continue;
                }

                var part = await SendChunkAsync(
                    accessKeyId,
                    accessKeySecret,
                    region,
                    chunk,
                    targetLanguage,
                    timeoutSource.Token).ConfigureAwait(false);
                timeoutSource.Token.ThrowIfCancellationRequested();

                // Example: with 39,500 characters already collected and a 600-character part,
                // 40,100 exceeds 40,000, so translation stops here instead of appending.
                if (translated.Length + part.Length > MaxOutputCharacters)
                {
                    throw new TranslationException(
                        TranslationFailureKind.BadResponse,
                        $"译文超过 {MaxOutputCharacters:N0} 个字符，已停止显示。");
                }
                translated.Append(part);
            }

            return translated.ToString();
        }
        catch (TranslationException)
        {
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TranslationException(TranslationFailureKind.Timeout, "翻译请求超时。", innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            // The inner exception usually carries the more specific socket or TLS reason, so it is
            // preferred for the appended detail.
            var detail = exception.InnerException?.Message ?? exception.Message;
            throw new TranslationException(
                TranslationFailureKind.Network,
                string.IsNullOrWhiteSpace(detail)
                    ? "无法连接阿里云翻译服务。"
                    : "无法连接阿里云翻译服务。 " + detail,
                exception.StatusCode,
                exception);
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson(ServicePrefix, innerException: exception);
        }
    }

    private async Task<string> SendChunkAsync(
        string accessKeyId,
        string accessKeySecret,
        string region,
        string sourceText,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        // Seconds-precision UTC text with a literal Z suffix; it becomes part of the signed
        // parameters, so its format must match exactly what the server recomputes.
        var timestamp = _timeProvider.GetUtcNow().ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        // Ordinal keys match the ordinal sort used when building the canonical query. A fresh
        // nonce is drawn per chunk, so each signed request in a multi-chunk translation differs.
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AccessKeyId"] = accessKeyId,
            ["Action"] = Action,
            ["Format"] = "JSON",
            ["RegionId"] = region,
            ["SignatureMethod"] = "HMAC-SHA1",
            ["SignatureNonce"] = _nonceFactory(),
            ["SignatureVersion"] = "1.0",
            ["Timestamp"] = timestamp,
            ["Version"] = ApiVersion,
            ["SourceLanguage"] = "auto",
            ["TargetLanguage"] = targetLanguage,
            ["SourceText"] = sourceText,
            ["Scene"] = "general",
            ["FormatType"] = "text"
        };
        // The signature covers every parameter except itself, which is why Signature is only added
        // to the dictionary after signing.
        var canonicalQuery = BuildCanonicalQuery(parameters);
        var signature = CreateSignature(accessKeySecret, canonicalQuery);
        parameters["Signature"] = signature;

        // The form body carries the same key-value pairs that were signed, with Signature added.
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new FormUrlEncodedContent(parameters)
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        TranslationHttp.SetUserAgent(request);

        // Only the headers are awaited here; the body is read next through the shared helper with
        // MaxResponseBytes as the limit.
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

        // A failed status first tries to read the service's JSON error for a precise code and
        // message; an unparseable or empty body falls back to a status-only message.
        if (!response.IsSuccessStatusCode)
        {
            if (TryReadProviderError(responseBytes, out var code, out var message))
            {
                throw CreateProviderException(
                    code,
                    message,
                    response.StatusCode,
                    accessKeyId,
                    accessKeySecret);
            }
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

            // A success status can still carry an error: a string Code other than "200" is treated
            // as a provider failure. A missing or non-string Code is ignored and parsing moves on
            // to Data.
            if (root.TryGetProperty("Code", out var codeElement) &&
                codeElement.ValueKind == JsonValueKind.String &&
                codeElement.GetString() != "200")
            {
                var responseMessage = root.TryGetProperty("Message", out var messageElement) &&
                    messageElement.ValueKind == JsonValueKind.String
                    ? messageElement.GetString()
                    : null;
                throw CreateProviderException(
                    codeElement.GetString(),
                    responseMessage,
                    response.StatusCode,
                    accessKeyId,
                    accessKeySecret);
            }

            if (!root.TryGetProperty("Data", out var data) ||
                data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty("Translated", out var translatedElement) ||
                translatedElement.ValueKind != JsonValueKind.String)
            {
                throw TranslationHttp.InvalidResponse(ServicePrefix, response.StatusCode);
            }

            // A blank translation for a non-blank chunk is treated as a failed response rather
            // than silently producing empty output.
            var translated = translatedElement.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(translated))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "阿里云翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return translated;
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson(ServicePrefix, response.StatusCode, exception);
        }
    }

    private static string BuildCanonicalQuery(Dictionary<string, string> parameters)
    {
        var builder = new StringBuilder();
        // Keys are sorted ordinally, so uppercase sorts before lowercase, and for example
        // SignatureMethod, SignatureNonce and SignatureVersion keep that order. Both keys and
        // values are percent-escaped with Uri.EscapeDataString.
        foreach (var pair in parameters.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (builder.Length > 0)
            {
                builder.Append('&');
            }
            builder.Append(Uri.EscapeDataString(pair.Key));
            builder.Append('=');
            builder.Append(Uri.EscapeDataString(pair.Value));
        }
        return builder.ToString();
    }

    private static string CreateSignature(string accessKeySecret, string canonicalQuery)
    {
        // The canonical query is escaped a second time, so its '&' and '=' become %26 and %3D, and
        // the path "/" becomes %2F.
        var stringToSign = "POST&" + Uri.EscapeDataString("/") + "&" + Uri.EscapeDataString(canonicalQuery);
        // The HMAC key is the secret with an '&' appended; the digest is returned as Base64.
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(accessKeySecret + "&"));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// A 32-character hex GUID without hyphens, unique per request.
    /// </summary>
    private static string CreateNonce() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Trimming first means leading or trailing newlines are accepted and dropped; only control
    /// characters left inside, such as a tab in "ab\tc", are rejected. The message for blank values
    /// is shared, and parameterName tells which credential failed.
    /// </summary>
    private static string ValidateCredential(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("阿里云 AccessKeyId 和 AccessKeySecret 不能为空。", parameterName);
        }

        var normalized = value.Trim();
        if (normalized.Any(char.IsControl))
        {
            throw new ArgumentException("阿里云凭据格式无效。", parameterName);
        }
        return normalized;
    }

    private static string ValidateRegion(string region)
    {
        if (string.IsNullOrWhiteSpace(region))
        {
            throw new ArgumentException("阿里云地域不能为空。", nameof(region));
        }

        var normalized = region.Trim();
        // Only ASCII letters, digits and hyphens pass, so "cn-hangzhou" is accepted while
        // "cn_hangzhou" or a value with a space inside is rejected.
        if (normalized.Any(character => !(character is >= 'A' and <= 'Z' ||
            character is >= 'a' and <= 'z' || character is >= '0' and <= '9' ||
            character == '-')))
        {
            throw new ArgumentException("阿里云地域格式无效。", nameof(region));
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
        // Matching is case-insensitive through ToLowerInvariant: "English" becomes "en" and
        // "ZH-TW" becomes "zh-TW". An unrecognized value such as "PT" is sent trimmed but with its
        // original casing.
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
            _ => normalized
        };
    }

    private static bool TryReadProviderError(byte[] responseBytes, out string? code, out string? message)
    {
        code = null;
        message = null;
        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("Code", out var errorCode) ||
                errorCode.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            code = errorCode.GetString();
            if (root.TryGetProperty("Message", out var errorMessage) &&
                errorMessage.ValueKind == JsonValueKind.String)
            {
                message = errorMessage.GetString();
            }
            // Succeeds only when the root is an object with a string Code and either that code or
            // the message is non-blank; any parse failure means the caller falls back to status
            // handling.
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
        string accessKeyId,
        string accessKeySecret)
    {
        // A recognized code decides the kind; only a blank code falls back to the HTTP status
        // mapping.
        var failureKind = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        // Both the code and the message pass through TranslationHttp.Redact with the key id and
        // secret before entering the exception text.
        var safeCode = TranslationHttp.Redact(code, accessKeyId, accessKeySecret)
            ?? "UnknownError";
        var safeMessage = TranslationHttp.Redact(message, accessKeyId, accessKeySecret);
        var prefix = failureKind switch
        {
            TranslationFailureKind.Unauthorized => "阿里云翻译鉴权失败",
            TranslationFailureKind.RateLimited => "阿里云翻译请求受限",
            TranslationFailureKind.Timeout => "阿里云翻译请求超时",
            _ => "阿里云翻译返回错误"
        };
        var suffix = string.IsNullOrWhiteSpace(safeMessage) ? string.Empty : " " + safeMessage;
        // The message is prefix, bracketed code, then the optional message; TrimEnd removes the
        // trailing space left when no message follows.
        return new TranslationException(failureKind, $"{prefix} ({safeCode})。{suffix}".TrimEnd(), statusCode);
    }

    private static TranslationFailureKind? MapProviderError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        // Substring checks are case-insensitive and authentication is tested first, so a code
        // containing both "Auth" and "Throttling" maps to Unauthorized. "Throttling.User" would
        // map to RateLimited.
        if (code.Contains("InvalidAccessKey", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("Forbidden", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("SignatureDoesNotMatch", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("Auth", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("NoPermission", StringComparison.OrdinalIgnoreCase))
        {
            return TranslationFailureKind.Unauthorized;
        }
        if (code.Contains("Throttling", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("LimitExceeded", StringComparison.OrdinalIgnoreCase))
        {
            return TranslationFailureKind.RateLimited;
        }
        // Any other non-blank code is BadResponse, so for such codes the HTTP status never affects
        // the kind.
        return TranslationFailureKind.BadResponse;
    }

    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        var kind = TranslationHttp.MapStatusCode(statusCode);
        var message = kind switch
        {
            TranslationFailureKind.Unauthorized => "阿里云翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "阿里云翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "阿里云翻译请求超时。",
            _ => $"阿里云翻译服务返回错误 {(int)statusCode}。"
        };
        return new TranslationException(kind, message, statusCode);
    }
}
