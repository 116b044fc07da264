/*
 * Models a bootstrap reply read with System.Text.Json: server time, config version, proxy switches
 * for machine translation and AI, optional AI and purchase details, and a nested quota snapshot.
 * Missing required members make deserialization fail.
 */
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Backend;

public sealed record BootstrapResponse
{
    /// <summary>
    /// Read and written through UtcDateTimeJsonConverter instead of the serializer's default
    /// DateTime handling.
    /// </summary>
    [JsonPropertyName("serverTime")]
    [JsonConverter(typeof(UtcDateTimeJsonConverter))]
    public required DateTime ServerTime { get; init; }

    [JsonPropertyName("configVersion")]
    public required string ConfigVersion { get; init; }

    [JsonPropertyName("niuTransProxyEnabled")]
    public required bool NiuTransProxyEnabled { get; init; }

    [JsonPropertyName("aiProxyEnabled")]
    public required bool AiProxyEnabled { get; init; }

    [JsonPropertyName("aiProvider")]
    public string? AiProvider { get; init; }

    [JsonPropertyName("aiModel")]
    public string? AiModel { get; init; }

    [JsonPropertyName("monthlyPurchaseUrl")]
    public string? MonthlyPurchaseUrl { get; init; }

    [JsonPropertyName("lifetimePurchaseUrl")]
    public string? LifetimePurchaseUrl { get; init; }

    [JsonPropertyName("quota")]
    public required QuotaSnapshot Quota { get; init; }
}
