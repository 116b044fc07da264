using System.Drawing;
using System.Collections.Generic;
using SnipLingo.Models;

namespace SnipLingo.Services;

internal interface ILocalOcrService : IDisposable
{
    IReadOnlyList<string> GetAvailableLanguageTags();
    IReadOnlyList<OcrLanguageModelStatus> GetLanguageModelStatuses();
    /// <summary>
    /// Awaitable download of one model; progress may be null and reports fractions the UI clamps to
    /// 0..1.
    /// </summary>
    Task EnsureLanguageModelAsync(string languageTag, IProgress<double>? progress, CancellationToken cancellationToken);
    /// <summary>
    /// Fire-and-forget variants return immediately; callers observe completion only through later
    /// status queries.
    /// </summary>
    void EnsureLanguageModelInBackground(string languageTag);
    void EnsurePrimaryModelInBackground();
    void ReleaseUnusedModels();
    Task<OcrTextResult> RecognizeAsync(Bitmap source, CancellationToken cancellationToken);
}

/// <summary>
/// Optional extra contract for services that can preload models before the first recognition.
/// </summary>
internal interface IWarmableOcrService
{
    Task WarmUpAsync(CancellationToken cancellationToken);
}
