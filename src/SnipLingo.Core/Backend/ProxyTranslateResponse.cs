/*
 * Result of a proxied translation: the translated text, a UsageSummary, and a QuotaSnapshot. Every
 * member is required except the UsageSummary numeric counters, which default to zero when absent.
 */
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Backend;

public sealed record UsageSummary
{
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("provider")]
    public required string Provider { get; init; }

    [JsonPropertyName("inputChars")]
    public long InputChars { get; init; }

    [JsonPropertyName("outputChars")]
    public long OutputChars { get; init; }

    [JsonPropertyName("inputTokens")]
    public long InputTokens { get; init; }

    [JsonPropertyName("outputTokens")]
    public long OutputTokens { get; init; }

    /// <summary>
    /// Cost is a decimal rather than double, so currency amounts stay exact in base ten when added.
    /// </summary>
    [JsonPropertyName("costRmb")]
    public decimal CostRmb { get; init; }
}

public sealed record ProxyTranslateResponse
{
    [JsonPropertyName("translatedText")]
    public required string TranslatedText { get; init; }

    [JsonPropertyName("usage")]
    public required UsageSummary Usage { get; init; }

    [JsonPropertyName("quota")]
    public required QuotaSnapshot Quota { get; init; }
}
