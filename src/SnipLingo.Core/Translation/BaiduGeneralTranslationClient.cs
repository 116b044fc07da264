using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SnipLingo.Core.Translation;

/// <summary>
/// Translation client for the Baidu general text translation API: splits text into chunks of at
/// most MaxRequestCharacters, signs and posts each one, and joins the results under the
/// MaxOutputCharacters cap.
/// </summary>
public sealed class BaiduGeneralTranslationClient : ITranslationClient
{
    private static readonly Uri Endpoint = new("https://fanyi-api.baidu.com/api/trans/vip/translate");
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    // The service takes about 6000 bytes of q per request, which is 2000 Chinese characters in
    // UTF-8.
    private const int MaxRequestCharacters = 2000;
    private const int MaxOutputCharacters = 40_000;
    private const int MaxResponseBytes = 1024 * 1024;

    private readonly HttpClient _httpClient;
    private readonly Func<string> _saltFactory;

    /// <summary>
    /// The salt factory can be injected, so the salt, and therefore the sign, is reproducible in
    /// tests.
    /// </summary>
    public BaiduGeneralTranslationClient(HttpClient httpClient, Func<string>? saltFactory = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _saltFactory = saltFactory ?? CreateSalt;
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.BaiduGeneral;

    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Passing another provider type is a caller error, so this throws. TestConnectionAsync
        // reports the same case as a failed result instead.
        if (provider is not BaiduGeneralTranslationProvider baiduProvider)
        {
            throw new ArgumentException("百度客户端需要百度通用翻译配置。", nameof(provider));
        }

        return TranslateAsync(baiduProvider, request, cancellationToken);
    }

    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        if (provider is not BaiduGeneralTranslationProvider baiduProvider)
        {
            return Task.FromResult(new ConnectionTestResult(
                false,
                TranslationFailureKind.BadResponse,
                "百度客户端需要百度通用翻译配置。"));
        }

        return TestConnectionAsync(baiduProvider, cancellationToken);
    }

    public Task<string> TranslateAsync(
        BaiduGeneralTranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);

        var appId = ValidateCredential(provider.AppId, nameof(provider.AppId));
        var secretKey = ValidateCredential(provider.SecretKey, nameof(provider.SecretKey));
        return TranslateCoreAsync(appId, secretKey, request, cancellationToken);
    }

    public Task<string> TranslateAsync(
        BaiduGeneralTranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        return TranslateAsync(
            provider,
            new TranslationRequest(text, targetLanguage),
            cancellationToken);
    }

    public async Task<ConnectionTestResult> TestConnectionAsync(
        BaiduGeneralTranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        // A fixed short phrase runs a real signed translation, so the test checks the credentials,
        // the network and response parsing together. Only the caller's own cancellation throws.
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
        string appId,
        string secretKey,
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // One linked source covers every chunk, so the 20-second limit applies to the whole
        // translation, not to each request.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        try
        {
            var to = NormalizeTargetLanguage(request.TargetLanguage);
            var translated = new StringBuilder(request.Text.Length);
            foreach (var chunk in TranslationTextSplitter.Split(
                         request.Text,
                         MaxRequestCharacters))
            {
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Blank chunks are copied without a request, which keeps their spacing and avoids
                // the empty-output failure the service path would raise.
                if (string.IsNullOrWhiteSpace(chunk))
                {
                    translated.Append(chunk);
                    continue;
                }

                var translatedChunk = await SendChunkAsync(
                    appId,
                    secretKey,
                    chunk,
                    to,
                    timeoutSource.Token).ConfigureAwait(false);
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Checked before appending, so output never exceeds 40,000 characters. An
                // oversized result fails instead of being cut short.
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
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TranslationException(
                TranslationFailureKind.Timeout,
                "翻译请求超时。",
                innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            var detail = exception.InnerException?.Message ?? exception.Message;
            throw new TranslationException(
                TranslationFailureKind.Network,
                string.IsNullOrWhiteSpace(detail)
                    ? "无法连接百度翻译服务。"
                    : "无法连接百度翻译服务。 " + detail,
                exception.StatusCode,
                exception);
        }
    }

    private async Task<string> SendChunkAsync(
        string appId,
        string secretKey,
        string sourceText,
        string to,
        CancellationToken cancellationToken)
    {
        var salt = _saltFactory();
        // The sign is the lower-case hex MD5 of appid, q, salt and the secret key, concatenated in
        // that order. q is signed as sent (before form encoding); the secret key is never posted.
        var signMaterial = appId + sourceText + salt + secretKey;
        var sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signMaterial))).ToLowerInvariant();

        var fields = new Dictionary<string, string>
        {
            ["q"] = sourceText,
            ["from"] = "auto",
            ["to"] = to,
            ["appid"] = appId,
            ["salt"] = salt,
            ["sign"] = sign
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new FormUrlEncodedContent(fields)
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        TranslationHttp.SetUserAgent(request);

        // Reading only the headers first lets the body be read with the MaxResponseBytes limit
        // applied.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var responseBytes = await TranslationHttp.ReadContentBytesAsync(
            response.Content,
            MaxResponseBytes,
            "百度",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The body is read before the status check, so an error status is reported only after its
        // bytes are consumed within the size limit.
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
                throw TranslationHttp.InvalidResponse("百度", response.StatusCode);
            }

            // Service errors arrive with HTTP 200. Only a string error_code other than "52000"
            // (the service's success code) counts as an error; a missing or non-string code falls
            // through to the translation check.
            if (root.TryGetProperty("error_code", out var errorCode) &&
                errorCode.ValueKind == JsonValueKind.String &&
                errorCode.GetString() != "52000")
            {
                var message = root.TryGetProperty("error_msg", out var messageElement) &&
                              messageElement.ValueKind == JsonValueKind.String
                    ? messageElement.GetString()
                    : null;
                throw CreateProviderException(
                    errorCode.GetString(),
                    message,
                    response.StatusCode,
                    appId,
                    secretKey);
            }

            if (!root.TryGetProperty("trans_result", out var resultElement) ||
                resultElement.ValueKind != JsonValueKind.Array ||
                resultElement.GetArrayLength() == 0)
            {
                throw TranslationHttp.InvalidResponse("百度", response.StatusCode);
            }

            // The service returns one entry per source line, so the dst values are joined with
            // '\n' to restore the line breaks.
            var lines = new List<string>(resultElement.GetArrayLength());
            foreach (var entry in resultElement.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object ||
                    !entry.TryGetProperty("dst", out var dst) ||
                    dst.ValueKind != JsonValueKind.String)
                {
                    throw TranslationHttp.InvalidResponse("百度", response.StatusCode);
                }

                lines.Add(dst.GetString() ?? string.Empty);
            }

            var output = string.Join('\n', lines);
            if (string.IsNullOrWhiteSpace(output))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "百度翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return output;
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson("百度", response.StatusCode, exception);
        }
    }

    /// <summary>
    /// Rejects blank values and any control character after trimming. The trimmed value is what
    /// gets signed and sent.
    /// </summary>
    private static string ValidateCredential(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("百度翻译 APPID 和密钥不能为空。", parameterName);
        }

        var trimmed = value.Trim();
        if (trimmed.Any(char.IsControl))
        {
            throw new ArgumentException("百度翻译凭据格式无效。", parameterName);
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
        // Known aliases map to the service's own codes, such as "ja" to "jp", "ko" to "kor" and
        // "zh-tw" to "cht". Codes the service spells as ISO (en, de, ru, it, pt, th, ...) and any
        // other value are passed through trimmed, with their original case kept.
        return trimmed.ToLowerInvariant() switch
        {
            "zh" or "zh-cn" or "zh-hans" or "chinese" or "简体中文" => "zh",
            "zh-tw" or "zh-hant" or "繁体中文" or "traditional chinese" => "cht",
            "en" or "en-us" or "en-gb" or "english" => "en",
            "ja" or "ja-jp" or "japanese" or "日本語" => "jp",
            "ko" or "ko-kr" or "korean" or "한국어" => "kor",
            "fr" or "fr-fr" or "french" or "français" => "fra",
            "de" or "de-de" or "german" or "deutsch" => "de",
            "es" or "es-es" or "spanish" or "español" => "spa",
            "ru" or "ru-ru" or "russian" or "русский" => "ru",
            "vi" => "vie",
            "ms" => "may",
            "ar" => "ara",
            "bg" => "bul",
            "da" => "dan",
            "et" => "est",
            "fi" => "fin",
            "ro" => "rom",
            "sl" => "slo",
            "sv" => "swe",
            _ => trimmed
        };
    }

    /// <summary>
    /// Default salt is a fresh non-negative random number in invariant digits, so each request
    /// gets a new one.
    /// </summary>
    private static string CreateSalt()
    {
        return RandomNumberGenerator.GetInt32(int.MaxValue).ToString(CultureInfo.InvariantCulture);
    }

    private static TranslationException CreateProviderException(
        string? code,
        string? message,
        HttpStatusCode? statusCode,
        string appId,
        string secretKey)
    {
        // A blank or missing provider code defers to the HTTP status for the failure kind.
        var failureKind = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        // The code and message are redacted with both credentials before they can reach the
        // user-visible text.
        var redactedCode = TranslationHttp.Redact(code, appId, secretKey) ?? "UnknownError";
        var redactedMessage = TranslationHttp.Redact(message, appId, secretKey);
        var title = failureKind switch
        {
            TranslationFailureKind.Unauthorized => "百度翻译鉴权失败",
            TranslationFailureKind.RateLimited => "百度翻译请求受限",
            TranslationFailureKind.Timeout => "百度翻译请求超时",
            _ => "百度翻译返回错误"
        };
        var detail = string.IsNullOrWhiteSpace(redactedMessage)
            ? string.Empty
            : " " + redactedMessage;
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

        // 52003 unauthorised user, 54001 sign error, 58000 client IP not allowed and 90107 failed
        // verification are credential problems. 54003 and 54005 are frequency limits and 54004 an
        // exhausted balance, reported as limits like the other services' quota codes. 52001 is a
        // service timeout. Any other code (52002 system error, 54000 missing parameter, 58001
        // unsupported language, 58002 service closed, ...) is a bad response.
        return code switch
        {
            "52003" or "54001" or "58000" or "90107" => TranslationFailureKind.Unauthorized,
            "54003" or "54004" or "54005" => TranslationFailureKind.RateLimited,
            "52001" => TranslationFailureKind.Timeout,
            _ => TranslationFailureKind.BadResponse
        };
    }

    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        var failureKind = TranslationHttp.MapStatusCode(statusCode);
        var message = failureKind switch
        {
            TranslationFailureKind.Unauthorized => "百度翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "百度翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "百度翻译请求超时。",
            _ => $"百度翻译服务返回错误 {(int)statusCode}。"
        };
        return new TranslationException(failureKind, message, statusCode);
    }
}
