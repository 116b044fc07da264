namespace SnipLingo.Services;

/// <summary>Keeps the long-term default ready while preserving Windows OCR as an emergency fallback.</summary>
internal static class LocalOcrServiceFactory
{
    /// <summary>
    /// Tesseract wraps the whole fallback pair, so it applies whichever engine ends up recognizing.
    /// </summary>
    public static ILocalOcrService CreateDefault() =>
        new TesseractTibetanSupplement(new FallbackOcrService(new PaddleOcrService(), new WindowsOcrService()));
}
