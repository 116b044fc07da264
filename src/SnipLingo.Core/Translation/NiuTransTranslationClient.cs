/*
 * Translates text through a remote HTTP translation service and checks that a configured provider
 * can connect. The public entry points validate the key and app id, then pass them to a core loop.
 * That loop splits the text into pieces of at most 2,000 characters and sends each non-blank piece
 * as a signed form POST. It joins the results in order. One 20-second timeout covers the whole
 * translation, not each piece. Network, timeout, JSON and service errors all come out as
 * TranslationException with a failure kind.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SnipLingo.Core.Translation;

public sealed class NiuTransTranslationClient : ITranslationClient
{
    /// <summary>
    /// Size passed to TranslationTextSplitter for each piece sent in one request.
    /// </summary>
    private const int MaxRequestCharacters = 2000;
    /// <summary>
    /// Cap on the joined translation; it is checked before each append, so the result never grows
    /// past it.
    /// </summary>
    private const int MaxOutputCharacters = 40000;
    private const int MaxResponseBytes = 1024 * 1024;
    private static readonly Uri Endpoint = new("https://api.niutrans.com/v2/text/translate");
    /// <summary>
    /// Shared by every piece of one translation through a single linked token source, so long texts
    /// must finish all their requests within this time.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Gives the millisecond timestamp that is signed into each request; falls back to the system
    /// clock when no provider is given.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public NiuTransTranslationClient(HttpClient httpClient, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.NiuTrans;

    /// <summary>
    /// A provider of the wrong type throws here, while the TestConnectionAsync overload below
    /// reports the same mismatch as a failed result.
    /// </summary>
    public Task<string> TranslateAsync(
        TranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        if (provider is not NiuTransTranslationProvider niutrans)
        {
            throw new ArgumentException("小牛客户端需要小牛翻译配置。", nameof(provider));
        }

        return TranslateAsync(niutrans, request, cancellationToken);
    }

    public Task<ConnectionTestResult> TestConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        if (provider is not NiuTransTranslationProvider niutrans)
        {
            return Task.FromResult(new ConnectionTestResult(
                false,
                TranslationFailureKind.BadResponse,
                "小牛客户端需要小牛翻译配置。"));
        }

        return TestConnectionAsync(niutrans, cancellationToken);
    }

    public Task<string> TranslateAsync(
        NiuTransTranslationProvider provider,
        TranslationRequest request,
        CancellationToken cancellationToken = default)
    {
        // This method is not async, so null arguments and bad credentials throw straight to the
        // caller instead of faulting the returned task.
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);

        string apiKey = ValidateApiKey(provider.ApiKey);
        string appId = ValidateAppId(provider.AppId);
        return TranslateCoreAsync(apiKey, appId, request, cancellationToken);
    }

    public Task<string> TranslateAsync(
        NiuTransTranslationProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        return TranslateAsync(provider, new TranslationRequest(text, targetLanguage), cancellationToken);
    }

    /// <summary>
    /// Sends a short fixed phrase to English and reports success or the failure kind. Validation
    /// errors, including null arguments, become BadResponse results. Cancellation by the caller is
    /// not caught and still propagates.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(
        NiuTransTranslationProvider provider,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await TranslateAsync(provider, new TranslationRequest("连接测试", "en"), cancellationToken)
                .ConfigureAwait(false);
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
        string apiKey,
        string appId,
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // Linked to the caller's token, so the loop stops either when the caller cancels or when
        // the timeout fires.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        try
        {
            string target = NormalizeTargetLanguage(request.TargetLanguage);
            var translated = new StringBuilder(request.Text.Length);

            foreach (string chunk in TranslationTextSplitter.Split(request.Text, MaxRequestCharacters))
            {
                timeoutSource.Token.ThrowIfCancellationRequested();
                // Blank pieces are copied through without a request, which keeps whitespace
                // between pieces. They also skip the output cap check.
                if (string.IsNullOrWhiteSpace(chunk))
                {
                    translated.Append(chunk);
                    continue;
                }

                string result = await SendChunkAsync(
                    apiKey,
                    appId,
                    chunk,
                    target,
                    timeoutSource.Token).ConfigureAwait(false);
                timeoutSource.Token.ThrowIfCancellationRequested();

                // Example: with 39,000 characters already joined and a 1,500-character result,
                // 40,500 exceeds 40,000, so the whole translation fails and no partial text is
                // returned.
                if (translated.Length + result.Length > MaxOutputCharacters)
                {
                    throw new TranslationException(
                        TranslationFailureKind.BadResponse,
                        $"译文超过 {MaxOutputCharacters:N0} 个字符，已停止显示。");
                }

                translated.Append(result);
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
            // The inner exception, such as a socket error, usually carries the more specific
            // message, so it is preferred over the outer one.
            string? detail = exception.InnerException?.Message ?? exception.Message;
            throw new TranslationException(
                TranslationFailureKind.Network,
                string.IsNullOrWhiteSpace(detail)
                    ? "无法连接小牛翻译服务。"
                    : "无法连接小牛翻译服务。 " + detail,
                exception.StatusCode,
                exception);
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson(
                "小牛",
                innerException: exception);
        }
    }

    private async Task<string> SendChunkAsync(
        string apiKey,
        string appId,
        string sourceText,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        // Milliseconds since the Unix epoch, formatted with the invariant culture so the digits do
        // not depend on the current locale.
        string timestamp = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds()
            .ToString(CultureInfo.InvariantCulture);
        // These fields are both signed and posted. The dictionary is ordinal so that keys match
        // exactly.
        var signedFields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["from"] = "auto",
            ["to"] = targetLanguage,
            ["srcText"] = sourceText,
            ["appId"] = appId,
            ["timestamp"] = timestamp
        };
        // The signature input puts the API key first, then every non-blank field, sorted by
        // ordinal key and joined as raw key=value pairs with '&'. The resulting order is apikey,
        // appId, from, srcText, timestamp, to. The key takes part only in the signature and is
        // never sent in the form body.
        string stringToSign = string.Join(
            "&",
            new[] { new KeyValuePair<string, string>("apikey", apiKey) }
                .Concat(signedFields.Where(pair => !string.IsNullOrWhiteSpace(pair.Value)))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + pair.Value));
        // Lowercase hex MD5 of the UTF-8 signature input. It is added after the string is built,
        // so it does not sign itself.
        signedFields["authStr"] = Convert.ToHexString(
            MD5.HashData(Encoding.UTF8.GetBytes(stringToSign))).ToLowerInvariant();

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new FormUrlEncodedContent(signedFields)
        };
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        TranslationHttp.SetUserAgent(request);

        using HttpResponseMessage response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        byte[] content = await TranslationHttp.ReadContentBytesAsync(
            response.Content,
            MaxResponseBytes,
            "小牛",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // The status is checked only after the body has been read within the size limit.
        if (!response.IsSuccessStatusCode)
        {
            throw CreateStatusException(response.StatusCode);
        }

        try
        {
            using var document = JsonDocument.Parse(content);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw TranslationHttp.InvalidResponse("小牛", response.StatusCode);
            }

            // Error fields are checked before tgtText, so a body that has both an error code and a
            // translation is treated as an error.
            if (TryReadProviderError(root, out string? code, out string? message))
            {
                throw CreateProviderException(code!, message, response.StatusCode, apiKey);
            }

            // A missing, non-string or blank tgtText counts as an invalid response, not as an
            // empty translation.
            if (!root.TryGetProperty("tgtText", out JsonElement textElement)
                || textElement.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(textElement.GetString()))
            {
                throw TranslationHttp.InvalidResponse("小牛", response.StatusCode);
            }

            string translated = textElement.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(translated))
            {
                throw new TranslationException(
                    TranslationFailureKind.BadResponse,
                    "小牛翻译服务没有返回译文。",
                    response.StatusCode);
            }

            return translated;
        }
        catch (JsonException exception)
        {
            throw TranslationHttp.InvalidJson("小牛", response.StatusCode, exception);
        }
    }

    /// <summary>
    /// Tries the camelCase name first, then the snake_case one. The code must be a non-blank
    /// string; a numeric code is not read. The message takes the first string found, even an empty
    /// one. The method returns true only when a code was found.
    /// </summary>
    private static bool TryReadProviderError(JsonElement root, out string? code, out string? message)
    {
        code = null;
        message = null;
        foreach (string name in new[] { "errorCode", "error_code" })
        {
            if (root.TryGetProperty(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                code = value.GetString();
                break;
            }
        }
        foreach (string name in new[] { "errorMsg", "error_msg" })
        {
            if (root.TryGetProperty(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.String)
            {
                message = value.GetString();
                break;
            }
        }
        return !string.IsNullOrWhiteSpace(code);
    }

    /// <summary>
    /// Surrounding whitespace, including line breaks, is trimmed away. Control characters left
    /// inside the value, such as a tab in the middle, are rejected.
    /// </summary>
    private static string ValidateApiKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("小牛 API-KEY 不能为空。", nameof(value));
        }

        string normalized = value.Trim();
        if (normalized.Any(char.IsControl))
        {
            throw new ArgumentException("小牛 API-KEY 格式无效。", nameof(value));
        }

        return normalized;
    }

    private static string ValidateAppId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("小牛 APPID 不能为空。", nameof(value));
        }

        string normalized = value.Trim();
        if (normalized.Any(char.IsControl))
        {
            throw new ArgumentException("小牛 APPID 格式无效。", nameof(value));
        }

        return normalized;
    }

    private static string NormalizeTargetLanguage(string targetLanguage)
    {
        // This ArgumentException is raised inside TranslateCoreAsync and is not converted there,
        // so it reaches the caller as is.
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            throw new ArgumentException("目标语言不能为空。", nameof(targetLanguage));
        }

        string normalized = targetLanguage.Trim();
        // Known aliases map to the service's own codes, such as "ja-jp" to "ja" and "zh-tw" to
        // "cht". Anything else is passed through trimmed but with its original case.
        return normalized.ToLowerInvariant() switch
        {
            "zh" or "zh-cn" or "zh-hans" or "chinese" or "简体中文" => "zh",
            "zh-tw" or "zh-hant" or "繁体中文" or "traditional chinese" => "cht",
            "en" or "en-us" or "en-gb" or "english" => "en",
            "ja" or "ja-jp" or "japanese" or "日本語" => "ja",
            "ko" or "ko-kr" or "korean" or "한국어" => "ko",
            "fr" or "fr-fr" or "french" or "français" => "fr",
            "de" or "de-de" or "german" or "deutsch" => "de",
            "es" or "es-es" or "spanish" or "español" => "es",
            "ru" or "ru-ru" or "russian" or "русский" => "ru",
            _ => normalized
        };
    }

    /// <summary>
    /// The API key is redacted from both the code and the message before they go into the exception
    /// text. A redacted code of null becomes "UnknownError". A non-blank message follows the
    /// full-width stop after a space.
    /// </summary>
    private static TranslationException CreateProviderException(
        string code,
        string? message,
        HttpStatusCode? statusCode,
        string apiKey)
    {
        TranslationFailureKind kind = MapProviderError(code) ?? TranslationHttp.MapStatusCode(statusCode);
        string safeCode = TranslationHttp.Redact(code, apiKey) ?? "UnknownError";
        string? safeMessage = TranslationHttp.Redact(message, apiKey);
        string label = kind switch
        {
            TranslationFailureKind.Unauthorized => "小牛翻译鉴权失败",
            TranslationFailureKind.RateLimited => "小牛翻译请求受限",
            TranslationFailureKind.Timeout => "小牛翻译请求超时",
            _ => "小牛翻译返回错误"
        };
        string detail = string.IsNullOrWhiteSpace(safeMessage) ? string.Empty : " " + safeMessage;
        // With no detail this gives, for example, "小牛翻译鉴权失败 (20001)。".
        return new TranslationException(kind, $"{label} ({safeCode})。{detail}".TrimEnd(), statusCode);
    }

    /// <summary>
    /// The checks run in order, so a code that matches both an authorization test and a limit test,
    /// such as one containing "AUTH" and "LIMIT", maps to Unauthorized. Any other non-blank code
    /// maps to BadResponse.
    /// </summary>
    private static TranslationFailureKind? MapProviderError(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        if (string.Equals(code, "20001", StringComparison.Ordinal)
            || code.Contains("APIKEY", StringComparison.OrdinalIgnoreCase)
            || code.Contains("APPID", StringComparison.OrdinalIgnoreCase)
            || code.Contains("AUTH", StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "10002", StringComparison.Ordinal))
        {
            return TranslationFailureKind.Unauthorized;
        }

        if (code.Contains("LIMIT", StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "10001", StringComparison.Ordinal)
            || string.Equals(code, "10012", StringComparison.Ordinal))
        {
            return TranslationFailureKind.RateLimited;
        }

        return TranslationFailureKind.BadResponse;
    }

    /// <summary>
    /// Used for non-success HTTP statuses before the body is parsed. The fallback message includes
    /// the numeric status, for example 500.
    /// </summary>
    private static TranslationException CreateStatusException(HttpStatusCode statusCode)
    {
        TranslationFailureKind kind = TranslationHttp.MapStatusCode(statusCode);
        string message = kind switch
        {
            TranslationFailureKind.Unauthorized => "小牛翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "小牛翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "小牛翻译请求超时。",
            _ => $"小牛翻译服务返回错误 {(int)statusCode}。"
        };
        return new TranslationException(kind, message, statusCode);
    }
}
