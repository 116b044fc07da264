/*
 * Bundles source text, target language, instructions and provider kind for one translation.
 */
namespace SnipLingo.Models;

using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;

internal sealed record ResultTranslationRequest(
    string SourceText,
    TargetLanguage TargetLanguage,
    string Instructions,
    TranslationProviderKind ProviderKind);
