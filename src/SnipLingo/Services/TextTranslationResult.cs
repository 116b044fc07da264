namespace SnipLingo.Services;

/// <summary>The outcome of a text-only translation: the text on success, a message for the user otherwise.</summary>
internal sealed record TextTranslationResult(bool Success, string? TranslatedText, string? ErrorMessage)
{
    public static TextTranslationResult Succeed(string translatedText) => new(true, translatedText, null);

    public static TextTranslationResult Fail(string errorMessage) => new(false, null, errorMessage);
}
