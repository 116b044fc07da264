/*
 * Defines the JSON wire contracts for device registration, activation and license verification.
 * Requests carry required, length-limited strings checked by data-annotation validation, and
 * responses return a session token or validity flag together with server time, status, a signed
 * license and a quota snapshot. JsonPropertyName pins every wire name, so renaming a C# property
 * leaves the JSON unchanged.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Backend;

/// <summary>
/// The required modifier forces callers to set both fields when constructing the record, but
/// Required and MaxLength only take effect when a DataAnnotations validator runs; for example, a
/// 129-character DeviceCode then fails validation.
/// </summary>
public sealed record DeviceRegisterRequest
{
    [JsonPropertyName("deviceCode")]
    [Required]
    [MaxLength(128)]
    public required string DeviceCode { get; init; }

    [JsonPropertyName("clientVersion")]
    [Required]
    [MaxLength(64)]
    public required string ClientVersion { get; init; }
}

public sealed record DeviceRegisterResponse
{
    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("sessionToken")]
    public required string SessionToken { get; init; }

    /// <summary>
    /// ServerTime is read and written through UtcDateTimeJsonConverter rather than the default
    /// DateTime handling.
    /// </summary>
    [JsonPropertyName("serverTime")]
    [JsonConverter(typeof(UtcDateTimeJsonConverter))]
    public required DateTime ServerTime { get; init; }

    [JsonPropertyName("configVersion")]
    public required string ConfigVersion { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// SignedLicense may be absent here, unlike in ActivationResponse where it is required.
    /// </summary>
    [JsonPropertyName("signedLicense")]
    public string? SignedLicense { get; init; }

    [JsonPropertyName("quota")]
    public required QuotaSnapshot Quota { get; init; }
}

public sealed record ActivationRequest
{
    [JsonPropertyName("deviceCode")]
    [Required]
    [MaxLength(128)]
    public required string DeviceCode { get; init; }

    [JsonPropertyName("activationCode")]
    [Required]
    [MaxLength(30000)]
    public required string ActivationCode { get; init; }

    [JsonPropertyName("clientVersion")]
    [Required]
    [MaxLength(64)]
    public required string ClientVersion { get; init; }

    [JsonPropertyName("username")]
    [Required]
    [MaxLength(64)]
    public required string Username { get; init; }
}

public sealed record ActivationResponse
{
    [JsonPropertyName("sessionToken")]
    public required string SessionToken { get; init; }

    [JsonPropertyName("serverTime")]
    [JsonConverter(typeof(UtcDateTimeJsonConverter))]
    public required DateTime ServerTime { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("signedLicense")]
    public required string SignedLicense { get; init; }

    [JsonPropertyName("quota")]
    public required QuotaSnapshot Quota { get; init; }
}

public sealed record LicenseVerifyResponse
{
    [JsonPropertyName("valid")]
    public required bool Valid { get; init; }

    [JsonPropertyName("serverTime")]
    [JsonConverter(typeof(UtcDateTimeJsonConverter))]
    public required DateTime ServerTime { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// A license may be missing even when the response otherwise parses.
    /// </summary>
    [JsonPropertyName("signedLicense")]
    public string? SignedLicense { get; init; }

    [JsonPropertyName("quota")]
    public required QuotaSnapshot Quota { get; init; }
}
