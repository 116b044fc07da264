/*
 * Pairs a source text with its translation for JSON. Data annotations require both to be present
 * and at most 10000 characters when validation runs.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Backend;

public sealed record TranslationContextItem
{
    [JsonPropertyName("sourceText")]
    [Required]
    [MaxLength(10000)]
    public required string SourceText { get; init; }

    [JsonPropertyName("translatedText")]
    [Required]
    [MaxLength(10000)]
    public required string TranslatedText { get; init; }
}
