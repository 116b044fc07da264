/*
 * Request and reply for reporting one usage event. The request carries an event identifier,
 * counts, and an optional time, checked by DataAnnotations. The reply gives an accepted flag with
 * a usage summary and quota snapshot.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Backend;

public sealed record UsageReportRequest
{
    [JsonPropertyName("clientVersion")]
    [MaxLength(64)]
    public string? ClientVersion { get; init; }

    [JsonPropertyName("eventId")]
    [Required]
    [MaxLength(128)]
    public required string EventId { get; init; }

    [JsonPropertyName("type")]
    [Required]
    [MaxLength(10)]
    public required string Type { get; init; }

    [JsonPropertyName("provider")]
    [Required]
    [MaxLength(64)]
    public required string Provider { get; init; }

    [JsonPropertyName("source")]
    [Required]
    [MaxLength(32)]
    public required string Source { get; init; }

    /// <summary>
    /// Input must be at least 1, so an empty input fails validation. Output may be 0. Both are
    /// capped at one million.
    /// </summary>
    [JsonPropertyName("inputChars")]
    [Range(1, 1_000_000)]
    public int InputChars { get; init; }

    [JsonPropertyName("outputChars")]
    [Range(0, 1_000_000)]
    public int OutputChars { get; init; }

    /// <summary>
    /// RangeAttribute treats null as valid, so only a token count that is present is checked
    /// against 0 to 10,000,000.
    /// </summary>
    [JsonPropertyName("inputTokens")]
    [Range(0d, 10_000_000d)]
    public long? InputTokens { get; init; }

    [JsonPropertyName("outputTokens")]
    [Range(0d, 10_000_000d)]
    public long? OutputTokens { get; init; }

    /// <summary>
    /// Read and written through UtcDateTimeJsonConverter rather than default DateTime handling.
    /// Null means no time was sent.
    /// </summary>
    [JsonPropertyName("occurredAt")]
    [JsonConverter(typeof(UtcDateTimeJsonConverter))]
    public DateTime? OccurredAt { get; init; }
}

public sealed record UsageReportResponse
{
    [JsonPropertyName("accepted")]
    public required bool Accepted { get; init; }

    [JsonPropertyName("usage")]
    public required UsageSummary Usage { get; init; }

    [JsonPropertyName("quota")]
    public required QuotaSnapshot Quota { get; init; }
}
