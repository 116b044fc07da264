/*
 * Translates text through the Volcengine machine-translation HTTP API and reports failures as
 * TranslationException values carrying a failure kind. The public overloads validate credentials
 * and region, then TranslateCoreAsync normalizes the target language, splits the text with
 * TranslationTextSplitter at a 2000-character limit and sends each non-blank segment through
 * SendChunkAsync, concatenating results under a 40,000-character output cap. SendChunkAsync builds
 * an HMAC-SHA256 signed POST, reads at most 1 MiB of response, and turns HTTP-level or in-body
 * provider errors into exceptions through the static helpers below. All chunks of one translation
 * share a single 20-second timeout.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Translation;

public sealed class VolcengineTranslationClient : ITranslationClient
{
    /// <summary>
    /// Limit handed to the splitter, so it bounds the text sent in one signed request.
    /// </summary>
    private const int MaxRequestCharacters = 2000;
    /// <summary>
    /// Cap on the accumulated translation, checked before each chunk is appended.
    /// </summary>
    private const int MaxOutputCharacters = 40_000;
    /// <summary>
    /// Largest response body accepted, 1,048,576 bytes (1 MiB), enforced by ReadContentBytesAsync.
    /// </summary>
    private const int MaxResponseBytes = 1_048_576;
    /// <summary>
    /// Enters both the credential scope string and the third step of the signing-key chain, so the
    /// two must agree.
    /// </summary>
    private const string Service = "translate";
    private const string Action = "TranslateText";
    private const string ApiVersion = "2020-06-01";
    /// <summary>
    /// Passed to the TranslationHttp helpers that build invalid-response and invalid-JSON
    /// exceptions.
    /// </summary>
    private const string ServicePrefix = "火山引擎";
    private const string Algorithm = "HMAC-SHA256";
    /// <summary>
    /// Its host is the signed "host" header and its root path matches the "/" in the canonical
    /// request.
    /// </summary>
    private static readonly Uri Endpoint = new("https://open.volcengineapi.com/");
    /// <summary>
    /// Applies to the whole TranslateCoreAsync call, not to each chunk.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies the timestamp that is signed; a caller-supplied provider fixes that time.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public VolcengineTranslationClient(HttpClient httpClient, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.Volcengine;

    /// <summary>
    /// Expression-bodied and not async, so a provider of the wrong type throws ArgumentException at
    /// call time instead of returning a faulted task.
    /// </summary>
    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default) => provider is VolcengineTranslationProvider volcengine
            ? TranslateAsync(volcengine, request, cancellationToken)
            : throw new ArgumentException("火山引擎客户端需要火山引擎机器翻译配置。", nameof(provider));

    /// <summary>
    /// Unlike TranslateAsync, a mismatched provider yields a failed result rather than an
    /// exception.
    /// </summary>
    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default) => provider is VolcengineTranslationProvider volcengine
            ? TestConnectionAsync(volcengine, cancellationToken)
            : Task.FromResult(new ConnectionTestResult(
                false,
                TranslationFailureKind.BadResponse,
                "火山引擎客户端需要火山引擎机器翻译配置。"));

    /// <summary>
    /// Validation runs before any await, so blank or malformed credentials or region throw
    /// synchronously to the caller.
    /// </summary>
    public Task<string> TranslateAsync(
        VolcengineTranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);
        var accessKeyId = ValidateCredential(provider.AccessKeyId, nameof(provider.AccessKeyId));
        var secretAccessKey = ValidateCredential(provider.SecretAccessKey, nameof(provider.SecretAccessKey));
        var region = ValidateRegion(provider.Region);

        return TranslateCoreAsync(accessKeyId, secretAccessKey, region, request, cancellationToken);
    }

    public Task<string> TranslateAsync(
        VolcengineTranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default) =>
        TranslateAsync(
            provider,
            new TranslationRequest(text, targetLanguage),
            cancellationToken);

    /// <summary>
    /// Translates a fixed short sample into English; success only means a non-blank translation
    /// came back. Validation errors become BadResponse results, while caller cancellation and other
    /// exception types still propagate.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(
        VolcengineTranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await TranslateAsync(
                    provider,
                    new TranslationRequest("连接测试", "en"),
                    cancellationToken)
                .ConfigureAwait(false);
            return new ConnectionTestResult(true, null, null);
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
        string secretAccessKey,
        string region,
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // Cancels either when the caller's token fires or after RequestTimeout, whichever comes
        // first.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        try
        {
            // An ArgumentException from here matches none of the catch clauses below and faults
            // the returned task unchanged.
            var target = NormalizeTargetLanguage(request.TargetLanguage);
            // Source length is only an initial capacity estimate; the translation may be longer or
            // shorter.
            var translated = new StringBuilder(request.Text.Length);
            foreach (var segment in TranslationTextSplitter.Split(request.Text, MaxRequestCharacters))
            {
                // Checked between segments so an expired timeout stops the loop before another
                // request is signed.
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Blank segments are copied verbatim without a request, keeping spacing between
                // chunks; they are not checked against the output cap.
                if (string.IsNullOrWhiteSpace(segment))
                {
                    translated.Append(segment);
                    continue;
                }

                var translatedChunk = await SendChunkAsync(
                        accessKeyId,
                        secretAccessKey,
                        region,
                        segment,
                        target,
                        timeoutSource.Token)
                    .ConfigureAwait(false);
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Example: 39,000 characters already collected plus a 1,500-character chunk gives
                // 40,500 > 40,000, so the call throws and the partial translation is discarded.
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
            // Lets exceptions already built by SendChunkAsync pass through unchanged, ahead of the
            // wrapping handlers below.
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter means this runs only when the linked timeout fired; cancellation by the
            // caller's own token propagates as OperationCanceledException.
            throw new TranslationException(TranslationFailureKind.Timeout, "翻译请求超时。", innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            // Prefers the inner exception's message, which usually carries the underlying
            // connection error.
            var detail = exception.InnerException?.Message ?? exception.Message;
            throw new TranslationException(
                TranslationFailureKind.Network,
                string.IsNullOrWhiteSpace(detail)
                    ? "无法连接火山引擎翻译服务。"
                    : $"无法连接火山引擎翻译服务。 {detail}",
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
        string secretAccessKey,
        string region,
        string sourceText,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        // Taken per chunk, so each request is signed with its own time.
        var requestTime = _timeProvider.GetUtcNow().ToUniversalTime();
        var shortDate = requestTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // Compact UTC form with a literal T and Z; the same string is signed and sent as X-Date.
        var requestDate = requestTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // The signature covers this exact text, so the request URI below carries the same string.
        var queryString = $"Action={Action}&Version={ApiVersion}";
        // One text per request, with the source language left for the service to detect.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new TranslateTextPayload(
                targetLanguage,
                new[] { sourceText },
                "auto"));
        // Hash of the exact bytes that ByteArrayContent sends; any change to the payload after
        // this would invalidate the signature.
        var payloadHash = ToLowerHex(SHA256.HashData(payload));
        // Lowercase names in the same order as the lines of canonicalHeaders.
        const string signedHeaders = "host;x-content-sha256;x-date";
        var canonicalHeaders = $"host:{Endpoint.Host}\nx-content-sha256:{payloadHash}\nx-date:{requestDate}\n";
        // Lines are method, path, query, header block (whose trailing newline yields an empty
        // line), signed header names and payload hash.
        var canonicalRequest =
            $"POST\n/\n{queryString}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";
        // Same date, region and service values that CreateSignature feeds into the key chain.
        var credentialScope = $"{shortDate}/{region}/{Service}/request";
        var stringToSign =
            $"{Algorithm}\n{requestDate}\n{credentialScope}\n" +
            ToLowerHex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));
        var signature = CreateSignature(secretAccessKey, shortDate, region, stringToSign);
        var authorization =
            $"{Algorithm} Credential={accessKeyId}/{credentialScope}, " +
            $"SignedHeaders={signedHeaders}, Signature={signature}";
        var uriBuilder = new UriBuilder(Endpoint) { Query = queryString };
        using var request = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
        {
            Content = new ByteArrayContent(payload)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Added without validation so the values sent equal the signed strings.
        request.Headers.TryAddWithoutValidation("X-Date", requestDate);
        request.Headers.TryAddWithoutValidation("X-Content-Sha256", payloadHash);
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        TranslationHttp.SetUserAgent(request);

        // Reads only headers first so the body is pulled through ReadContentBytesAsync with its
        // size cap.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var responseBytes = await TranslationHttp
            .ReadContentBytesAsync(
                response.Content,
                MaxResponseBytes,
                ServicePrefix,
                cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!response.IsSuccessStatusCode)
        {
            // A JSON error body gives a more specific message; otherwise the status code alone
            // decides the failure kind.
            if (TryReadProviderError(responseBytes, out var errorCode, out var errorMessage))
            {
                throw CreateProviderException(
                    errorCode,
                    errorMessage,
                    response.StatusCode,
                    accessKeyId,
                    secretAccessKey);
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
            // The service can report an error inside a success response; no status code is passed,
            // so the kind comes from the error code mapping.
            if (TryReadProviderError(root, out var errorCode, out var errorMessage))
            {
                throw CreateProviderException(errorCode, errorMessage, null, accessKeyId, secretAccessKey);
            }
            // Expects TranslationList[0].Translation as a string; only the first entry is read
            // because one text was sent.
            if (!root.TryGetProperty("TranslationList", out var translationList) ||
                translationList.ValueKind != JsonValueKind.Array ||
                translationList.GetArrayLength() == 0 ||
                !translationList[0].TryGetProperty("Translation", out var textElement) ||
                textElement.ValueKind != JsonValueKind.String)
            {
                throw TranslationHttp.InvalidResponse(ServicePrefix, response.StatusCode);
            }

            var result = textElement.GetString() ?? string.Empty;
            // A blank translation is treated as a failure rather than returned as empty output.
            if (string.IsNullOrWhiteSpace(result))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "火山引擎翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return result;
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson(ServicePrefix, response.StatusCode, exception);
        }
    }

    /// <summary>
    /// Derives the signing key by chaining HMACs: secret over date, then region, then service, then
    /// "request"; the final HMAC of stringToSign is returned as lowercase hex. Intermediate keys
    /// are zeroed in finally, also when a step throws.
    /// </summary>
    private static string CreateSignature(
        string secretAccessKey,
        string date,
        string region,
        string stringToSign)
    {
        byte[]? dateKey = null;
        byte[]? regionKey = null;
        byte[]? serviceKey = null;
        byte[]? signingKey = null;
        try
        {
            dateKey = HmacSha256(secretAccessKey, date);
            regionKey = HmacSha256(dateKey, region);
            serviceKey = HmacSha256(regionKey, Service);
            signingKey = HmacSha256(serviceKey, "request");
            return ToLowerHex(HmacSha256(signingKey, stringToSign));
        }
        finally
        {
            Zero(dateKey);
            Zero(regionKey);
            Zero(serviceKey);
            Zero(signingKey);
        }
    }

    /// <summary>
    /// Trims, then rejects blank values and any control character; the same message is used for
    /// either credential, with parameterName telling which one failed.
    /// </summary>
    private static string ValidateCredential(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("火山引擎 AccessKeyId 和 SecretAccessKey 不能为空。", parameterName);
        }

        var trimmed = value.Trim();
        if (trimmed.Any(char.IsControl))
        {
            throw new ArgumentException("火山引擎凭据格式无效。", parameterName);
        }

        return trimmed;
    }

    /// <summary>
    /// Only ASCII letters, digits and hyphens pass, since the region enters the credential scope;
    /// "cn-north-1" is accepted, "cn north" throws.
    /// </summary>
    private static string ValidateRegion(string region)
    {
        if (string.IsNullOrWhiteSpace(region))
        {
            throw new ArgumentException("火山引擎地域不能为空。", nameof(region));
        }

        var trimmed = region.Trim();
        if (trimmed.Any(character => character is not '-' and not (>= 'a' and <= 'z') and not (>= 'A' and <= 'Z') and not (>= '0' and <= '9')))
        {
            throw new ArgumentException("火山引擎地域格式无效。", nameof(region));
        }

        return trimmed;
    }

    /// <summary>
    /// Matches aliases case-insensitively after trimming, e.g. " EN-GB " becomes "en" and "zh-TW"
    /// becomes "zh-Hant". Unknown values pass through trimmed with their original casing, so "Pt"
    /// stays "Pt".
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
            "zh-tw" or "zh-hant" or "繁体中文" or "traditional chinese" => "zh-Hant",
            "en" or "en-us" or "en-gb" or "english" => "en",
            "ja" or "ja-jp" or "japanese" or "日本語" => "ja",
            "ko" or "ko-kr" or "korean" or "한국어" => "ko",
            "fr" or "fr-fr" or "french" or "français" => "fr",
            "de" or "de-de" or "german" or "deutsch" => "de",
            "es" or "es-es" or "spanish" or "español" => "es",
            "ru" or "ru-ru" or "russian" or "русский" => "ru",
            _ => targetLanguage.Trim()
        };
    }

    /// <summary>
    /// A body that is not JSON returns false so the caller falls back to the status code.
    /// </summary>
    private static bool TryReadProviderError(byte[] responseBytes, out string? code, out string? message)
    {
        code = null;
        message = null;
        try
        {
            using var document = JsonDocument.Parse(responseBytes);
            return TryReadProviderError(document.RootElement, out code, out message);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires an object at ResponseMetadata.Error; returns true when either Code or Message is a
    /// non-blank string, so a message without a code still counts.
    /// </summary>
    private static bool TryReadProviderError(JsonElement root, out string? code, out string? message)
    {
        code = null;
        message = null;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("ResponseMetadata", out var metadata) ||
            metadata.ValueKind != JsonValueKind.Object ||
            !metadata.TryGetProperty("Error", out var error) ||
            error.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (error.TryGetProperty("Code", out var codeElement) &&
            codeElement.ValueKind == JsonValueKind.String)
        {
            code = codeElement.GetString();
        }

        if (error.TryGetProperty("Message", out var messageElement) &&
            messageElement.ValueKind == JsonValueKind.String)
        {
            message = messageElement.GetString();
        }

        return !string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(message);
    }

    private static TranslationException CreateProviderException(
        string? code,
        string? message,
        HttpStatusCode? statusCode,
        string accessKeyId,
        string secretAccessKey)
    {
        // The error code decides the kind first; only when it is blank does the status code, null
        // for in-body errors, decide.
        var kind = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        // Both code and message pass through Redact with the credentials before entering the
        // exception text.
        var safeCode = TranslationHttp.Redact(code, accessKeyId, secretAccessKey) ?? "UnknownError";
        var safeMessage = TranslationHttp.Redact(message, accessKeyId, secretAccessKey);
        var prefix = kind switch
        {
            TranslationFailureKind.Unauthorized => "火山引擎翻译鉴权失败",
            TranslationFailureKind.RateLimited => "火山引擎翻译请求受限",
            TranslationFailureKind.Timeout => "火山引擎翻译请求超时",
            _ => "火山引擎翻译返回错误"
        };
        // When the message is blank nothing follows the code; TrimEnd drops trailing whitespace
        // from the message.
        var detail = string.IsNullOrWhiteSpace(safeMessage) ? string.Empty : $" {safeMessage}";
        return new TranslationException(kind, $"{prefix} ({safeCode})。{detail}".TrimEnd(), statusCode);
    }

    /// <summary>
    /// Substring matching in a fixed order: a code containing both an auth word and "Limit" maps to
    /// Unauthorized. Any other non-blank code becomes BadResponse; a blank one returns null so the
    /// caller falls back.
    /// </summary>
    private static TranslationFailureKind? MapProviderError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        if (code.Contains("Signature", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("Auth", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("Denied", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("InvalidAccessKey", StringComparison.OrdinalIgnoreCase))
        {
            return TranslationFailureKind.Unauthorized;
        }

        return code.Contains("Throttl", StringComparison.OrdinalIgnoreCase) ||
               code.Contains("Limit", StringComparison.OrdinalIgnoreCase)
            ? TranslationFailureKind.RateLimited
            : TranslationFailureKind.BadResponse;
    }

    /// <summary>
    /// Used when the body holds no readable provider error; the fallback message includes the
    /// numeric status, e.g. 502.
    /// </summary>
    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        var kind = TranslationHttp.MapStatusCode(statusCode);
        var message = kind switch
        {
            TranslationFailureKind.Unauthorized => "火山引擎翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "火山引擎翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "火山引擎翻译请求超时。",
            _ => $"火山引擎翻译服务返回错误 {(int)statusCode}。"
        };
        return new TranslationException(kind, message, statusCode);
    }

    /// <summary>
    /// Convert.ToHexString emits uppercase, so the result is lowered to produce the lowercase hex
    /// placed in the signature fields.
    /// </summary>
    private static string ToLowerHex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();

    /// <summary>
    /// String-key overload, used only for the first link, where the secret itself is the key.
    /// </summary>
    private static byte[] HmacSha256(string key, string value)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
    }

    private static byte[] HmacSha256(byte[] key, string value)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Accepts null because the finally block in CreateSignature runs even when an earlier HMAC
    /// step threw before a key was assigned.
    /// </summary>
    private static void Zero(byte[]? value)
    {
        if (value is not null)
        {
            CryptographicOperations.ZeroMemory(value);
        }
    }

    /// <summary>
    /// Serialized with default options, so the JSON property names are TargetLanguage, TextList and
    /// SourceLanguage as declared.
    /// </summary>
    private sealed record TranslateTextPayload(
        string TargetLanguage,
        IReadOnlyList<string> TextList,
        string SourceLanguage);
}
