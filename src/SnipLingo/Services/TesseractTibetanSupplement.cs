using System.Drawing;
using SnipLingo.Models;

namespace SnipLingo.Services;

/// <summary>
/// The place where Tibetan recognition joins the OCR chain. Recognizing Tibetan itself needs the
/// Tesseract engine, which is not included, so this wrapper hands every call to the inner service
/// unchanged.
/// </summary>
internal sealed class TesseractTibetanSupplement : ILocalOcrService, IWarmableOcrService
{
    private readonly ILocalOcrService _inner;

    public TesseractTibetanSupplement(ILocalOcrService inner)
    {
        _inner = inner;
    }

    public IReadOnlyList<string> GetAvailableLanguageTags() => _inner.GetAvailableLanguageTags();

    public IReadOnlyList<OcrLanguageModelStatus> GetLanguageModelStatuses() => _inner.GetLanguageModelStatuses();

    public Task EnsureLanguageModelAsync(string languageTag, IProgress<double>? progress, CancellationToken cancellationToken) =>
        _inner.EnsureLanguageModelAsync(languageTag, progress, cancellationToken);

    public void EnsureLanguageModelInBackground(string languageTag) => _inner.EnsureLanguageModelInBackground(languageTag);

    public void EnsurePrimaryModelInBackground() => _inner.EnsurePrimaryModelInBackground();

    public void ReleaseUnusedModels() => _inner.ReleaseUnusedModels();

    public Task<OcrTextResult> RecognizeAsync(Bitmap source, CancellationToken cancellationToken) =>
        _inner.RecognizeAsync(source, cancellationToken);

    /// <summary>
    /// Warms the inner service when it can be warmed; otherwise there is nothing to preload.
    /// </summary>
    public Task WarmUpAsync(CancellationToken cancellationToken) =>
        _inner is IWarmableOcrService warmable ? warmable.WarmUpAsync(cancellationToken) : Task.CompletedTask;

    public void Dispose() => _inner.Dispose();
}
