/*
 * JSON body for a proxied translation call. JsonPropertyName fixes each wire name. DataAnnotations
 * attributes cap string lengths for any validator that reads them, and Required fields also need
 * the C# required modifier when the object is built or deserialized.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Backend;

public sealed record ProxyTranslateRequest
{
    [JsonPropertyName("clientVersion")]
    [MaxLength(64)]
    public string? ClientVersion { get; init; }

    [JsonPropertyName("type")]
    [Required]
    [MaxLength(10)]
    public required string Type { get; init; }

    /// <summary>
    /// Required, unlike the modifier alone, also rejects an empty string when validated. Text is
    /// capped at 10,000 characters.
    /// </summary>
    [JsonPropertyName("text")]
    [Required]
    [MaxLength(10000)]
    public required string Text { get; init; }

    [JsonPropertyName("targetLanguage")]
    [Required]
    [MaxLength(64)]
    public required string TargetLanguage { get; init; }

    [JsonPropertyName("instructions")]
    [MaxLength(500)]
    public string? Instructions { get; init; }

    /// <summary>
    /// Context has no length or count attribute, and null is allowed.
    /// </summary>
    [JsonPropertyName("context")]
    public IReadOnlyList<TranslationContextItem>? Context { get; init; }

    [JsonPropertyName("requestId")]
    [Required]
    [MaxLength(128)]
    public required string RequestId { get; init; }
}
