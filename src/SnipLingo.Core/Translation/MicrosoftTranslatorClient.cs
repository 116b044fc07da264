/*
 * Translates text with the Microsoft Translator Text API 3.0 and turns every outcome into a string
 * result or a TranslationException. The interface methods check the provider type, then the typed
 * overload trims and checks the key and region before TranslateCoreAsync builds one POST per call.
 * That POST puts the target language in the query and a JSON array in the body, and sends the key
 * and optional region as headers under a 20-second linked timeout. It reads a size-capped body and
 * pulls out the first translation. TestConnectionAsync reuses the same path with a fixed sample
 * and reports a result object instead of throwing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SnipLingo.Core.Translation;

/// <summary>
/// 封装 Microsoft Translator Text API 3.0。
/// 目标语言作为 URL 查询值编码；请求体仅序列化结构化的请求文本；鉴权和 Azure 区域信息作为请求头发送。
/// </summary>
public sealed class MicrosoftTranslatorClient : ITranslationClient {
    /// <summary>
    /// Longest translation returned; a longer text raises BadResponse instead of being truncated.
    /// </summary>
    private const int MaxOutputCharacters = 40_000;
    private static readonly Uri Endpoint = new("https://api.cognitive.microsofttranslator.com/translate");
    /// <summary>
    /// Applied through a linked token source, so one 20-second budget covers both sending and
    /// reading the body.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private readonly HttpClient _httpClient;

    public MicrosoftTranslatorClient(HttpClient httpClient) {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public TranslationProviderKind ProviderKind => TranslationProviderKind.MicrosoftTranslator;

    /// <summary>
    /// A provider of the wrong type throws here, while the matching TestConnectionAsync returns a
    /// failed result instead.
    /// </summary>
    public Task<string> TranslateAsync(TranslationProvider provider, TranslationRequest request, CancellationToken cancellationToken = default) {
        if (provider is not MicrosoftTranslatorProvider microsoftProvider) {
            throw new ArgumentException("Microsoft Translator 客户端需要微软翻译配置。", nameof(provider));
        }
        return TranslateAsync(microsoftProvider, request, cancellationToken);
    }

    public Task<ConnectionTestResult> TestConnectionAsync(TranslationProvider provider, CancellationToken cancellationToken = default) {
        if (provider is not MicrosoftTranslatorProvider microsoftProvider) {
            return Task.FromResult(new ConnectionTestResult(false, TranslationFailureKind.BadResponse, "Microsoft Translator 客户端需要微软翻译配置。", null));
        }
        return TestConnectionAsync(microsoftProvider, cancellationToken);
    }

    /// <summary>
    /// Not async, so an empty key or a control character in the key or region throws
    /// ArgumentException straight from this call before any task exists.
    /// </summary>
    public Task<string> TranslateAsync(MicrosoftTranslatorProvider provider, TranslationRequest request, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);
        var subscriptionKey = ValidateCredential(provider.SubscriptionKey, nameof(provider.SubscriptionKey));
        var region = ValidateRegion(provider.Region);
        return TranslateCoreAsync(subscriptionKey, region, request, cancellationToken);
    }

    public Task<string> TranslateAsync(
        MicrosoftTranslatorProvider provider,
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default) => TranslateAsync(
        provider,
        new TranslationRequest(text, targetLanguage),
        cancellationToken);

    /// <summary>
    /// Translates "Connection test" into "Chinese", which MapTargetLanguage turns into zh-Hans.
    /// Only TranslationException and ArgumentException become failed results; caller cancellation
    /// still propagates.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(MicrosoftTranslatorProvider provider, CancellationToken cancellationToken = default) {
        try {
            await TranslateAsync(provider, new TranslationRequest("Connection test", "Chinese"), cancellationToken).ConfigureAwait(false);
            return new ConnectionTestResult(true);
        } catch (TranslationException exception) {
            return new ConnectionTestResult(false, exception.FailureKind, exception.Message);
        } catch (ArgumentException exception) {
            return new ConnectionTestResult(false, TranslationFailureKind.BadResponse, exception.Message);
        }
    }

    private async Task<string> TranslateCoreAsync(
        string subscriptionKey,
        string? region,
        TranslationRequest request,
        CancellationToken cancellationToken) {
        var targetLanguage = MapTargetLanguage(request.TargetLanguage);
        // EscapeDataString keeps characters such as '&' or spaces inside the to value, so a
        // free-form language name stays one parameter.
        var requestUri = new UriBuilder(Endpoint) {
            Query = "api-version=3.0&to=" + Uri.EscapeDataString(targetLanguage)
        }.Uri;
        // Body is a one-element array like [{"Text":"..."}], with the property name taken from the
        // record.
        var body = JsonSerializer.SerializeToUtf8Bytes(new[] { new TranslateText(request.Text) });
        // Linked so that either the caller's token or the 20-second timer cancels the send and the
        // read.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);
        try {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, requestUri) {
                Content = new ByteArrayContent(body)
            };
            httpRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpRequest.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Key", subscriptionKey);
            if (region is not null) {
                httpRequest.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Region", region);
            }
            TranslationHttp.SetUserAgent(httpRequest);

            // ResponseHeadersRead leaves the body unbuffered, so ReadContentBytesAsync can enforce
            // MaxResponseBytes as it reads.
            using var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token)
                .ConfigureAwait(false);
            timeoutSource.Token.ThrowIfCancellationRequested();
            var responseBytes = await TranslationHttp.ReadContentBytesAsync(
                response.Content,
                TranslationHttp.MaxResponseBytes,
                "微软",
                timeoutSource.Token).ConfigureAwait(false);
            timeoutSource.Token.ThrowIfCancellationRequested();

            // The body is read before the status check so that error responses can supply a detail
            // message.
            if (!response.IsSuccessStatusCode) {
                throw CreateStatusException(response.StatusCode, responseBytes, subscriptionKey);
            }

            try {
                using var document = JsonDocument.Parse(responseBytes);
                var root = document.RootElement;
                // Only the first array item and its first translation are used; any other shape
                // counts as an invalid response.
                if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0) {
                    throw TranslationHttp.InvalidResponse("微软", response.StatusCode);
                }
                var firstItem = root[0];
                if (!firstItem.TryGetProperty("translations", out var translations)
                    || translations.ValueKind != JsonValueKind.Array
                    || translations.GetArrayLength() == 0
                    || !translations[0].TryGetProperty("text", out var textElement)
                    || textElement.ValueKind != JsonValueKind.String) {
                    throw TranslationHttp.InvalidResponse("微软", response.StatusCode);
                }
                var output = textElement.GetString() ?? string.Empty;
                // An empty or whitespace-only translation is rejected as invalid rather than
                // returned.
                if (string.IsNullOrWhiteSpace(output)) {
                    throw TranslationHttp.InvalidResponse("微软", response.StatusCode);
                }
                if (output.Length > MaxOutputCharacters) {
                    throw new TranslationException(
                        TranslationFailureKind.BadResponse,
                        $"微软翻译返回的译文超过 {MaxOutputCharacters:N0} 个字符。",
                        statusCode: response.StatusCode);
                }
                return output;
            } catch (JsonException exception) {
                throw TranslationHttp.InvalidJson("微软", response.StatusCode, exception);
            }
        } catch (TranslationException) {
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested) {
            throw new TranslationException(TranslationFailureKind.Timeout, "微软翻译请求超时。", innerException: exception);
        } catch (HttpRequestException exception) {
            throw new TranslationException(
                TranslationFailureKind.Network,
                "无法连接微软翻译服务。",
                exception.StatusCode,
                exception);
        }
    }

    /// <summary>
    /// Aliases are matched after trimming and lowercasing, so " ZH-CN " gives zh-Hans. Unmatched
    /// values are passed through trimmed but with their casing kept, so "pt-BR" is sent as pt-BR.
    /// </summary>
    private static string MapTargetLanguage(string targetLanguage) {
        var normalized = targetLanguage.Trim();
        return normalized.ToLowerInvariant() switch {
            "zh" or "zh-cn" or "zh-hans" or "chinese" or "简体中文" => "zh-Hans",
            "zh-tw" or "zh-hant" or "繁体中文" or "traditional chinese" => "zh-Hant",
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

    /// <summary>
    /// The trimmed key is later added as a header without validation, so any control character is
    /// rejected here first.
    /// </summary>
    private static string ValidateCredential(string value, string parameterName) {
        if (string.IsNullOrWhiteSpace(value)) {
            throw new ArgumentException("Microsoft Translator 订阅密钥不能为空。", parameterName);
        }
        var normalized = value.Trim();
        if (normalized.Any(char.IsControl)) {
            throw new ArgumentException("Microsoft Translator 订阅密钥格式无效。", parameterName);
        }
        return normalized;
    }

    /// <summary>
    /// The region is optional: a null or blank value returns null, and no region header is sent.
    /// </summary>
    private static string? ValidateRegion(string? region) {
        if (string.IsNullOrWhiteSpace(region)) {
            return null;
        }
        var normalized = region.Trim();
        if (normalized.Any(char.IsControl)) {
            throw new ArgumentException("Microsoft Translator 区域格式无效。", nameof(region));
        }
        return normalized;
    }

    /// <summary>
    /// Message is the base text for the mapped failure kind plus a space and the service's detail
    /// when there is one. For a kind outside the three listed, a 503 gives the generic text ending
    /// in 503, and TrimEnd drops trailing whitespace.
    /// </summary>
    private static TranslationException CreateStatusException(
        HttpStatusCode statusCode,
        byte[] responseBytes,
        string subscriptionKey) {
        var detail = ReadErrorDetail(responseBytes, subscriptionKey);
        var suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail;
        var failureKind = TranslationHttp.MapStatusCode(statusCode);
        var baseMessage = failureKind switch {
            TranslationFailureKind.Unauthorized => "微软翻译鉴权失败。",
            TranslationFailureKind.RateLimited => "微软翻译请求过于频繁，请稍后重试。",
            TranslationFailureKind.Timeout => "微软翻译请求超时。",
            _ => $"微软翻译服务返回错误 {(int)statusCode}。"
        };
        return new TranslationException(failureKind, (baseMessage + suffix).TrimEnd(), statusCode);
    }

    /// <summary>
    /// Checks error.message first, then a top-level message. Either one goes through Redact with
    /// the key before being returned; any other JSON shape yields null.
    /// </summary>
    private static string? ReadErrorDetail(byte[] responseBytes, string subscriptionKey) {
        try {
            using var document = JsonDocument.Parse(responseBytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object) {
                return null;
            }
            if (document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String) {
                return TranslationHttp.Redact(message.GetString(), subscriptionKey);
            }
            if (document.RootElement.TryGetProperty("message", out var directMessage)
                && directMessage.ValueKind == JsonValueKind.String) {
                return TranslationHttp.Redact(directMessage.GetString(), subscriptionKey);
            }
        } catch (JsonException) {
            // 错误正文不是 JSON：不读取原文，只返回按状态码映射的本地化消息。
        }
        return null;
    }

    /// <summary>
    /// Shape of each element in the request body array.
    /// </summary>
    private sealed record TranslateText(string Text);
}
