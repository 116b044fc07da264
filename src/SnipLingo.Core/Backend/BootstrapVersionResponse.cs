/*
 * Models a version reply in JSON: a device code and version, a revocation flag, a license status,
 * an optional expiry, and quota and usage counters for machine translation and AI.
 */
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Backend;

public sealed record BootstrapVersionResponse
{
    [JsonPropertyName("deviceCode")]
    public string DeviceCode { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("isRevoked")]
    public bool IsRevoked { get; init; }

    /// <summary>
    /// If the JSON omits this property, it stays "active". The string properties above stay empty
    /// instead of null.
    /// </summary>
    [JsonPropertyName("licenseStatus")]
    public string LicenseStatus { get; init; } = "active";

    [JsonPropertyName("expiresAt")]
    [JsonConverter(typeof(UtcDateTimeJsonConverter))]
    public DateTime? ExpiresAt { get; init; }

    [JsonPropertyName("mtQuota")]
    public long MtQuota { get; init; }

    [JsonPropertyName("aiQuota")]
    public long AiQuota { get; init; }

    [JsonPropertyName("mtUsed")]
    public long MtUsed { get; init; }

    [JsonPropertyName("aiUsed")]
    public long AiUsed { get; init; }
}
