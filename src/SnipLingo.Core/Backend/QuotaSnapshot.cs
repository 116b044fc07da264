/*
 * Holds quota state from JSON: a required status, a buyout flag, an optional expiry, and used and
 * limit counters for machine translation and AI. It also has computed remainders that are never
 * serialized.
 */
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Backend;

public sealed record QuotaSnapshot
{
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("isBuyout")]
    public bool IsBuyout { get; init; }

    [JsonPropertyName("expiresAt")]
    [JsonConverter(typeof(UtcDateTimeJsonConverter))]
    public DateTime? ExpiresAt { get; init; }

    [JsonPropertyName("mtUsed")]
    public long MtUsed { get; init; }

    [JsonPropertyName("mtLimit")]
    public long MtLimit { get; init; }

    [JsonPropertyName("aiUsed")]
    public long AiUsed { get; init; }

    [JsonPropertyName("aiLimit")]
    public long AiLimit { get; init; }

    /// <summary>
    /// Clamped at zero, so MtLimit 5 with MtUsed 8 gives 0, not -3.
    /// </summary>
    [JsonIgnore]
    public long MtRemaining => Math.Max(0, MtLimit - MtUsed);

    [JsonIgnore]
    public long AiRemaining => Math.Max(0, AiLimit - AiUsed);
}
