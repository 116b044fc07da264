/*
 * Carries OCR text with its language tag, confidence flag, available languages and optional
 * per-character confidences.
 */
namespace SnipLingo.Models;

internal sealed record OcrTextResult(
    string Text,
    string LanguageTag,
    bool IsLikelyLowConfidence,
    IReadOnlyList<string> AvailableLanguageTags,
    string EngineName = "Windows OCR",
    string? WarningMessage = null,
    IReadOnlyList<float>? CharConfidences = null);
