/*
 * Wraps two OCR services so that recognition tries the primary first and falls over to the
 * secondary when the primary throws OcrUnavailableException. A shared flag is flipped once and
 * never reset, and it records a permanent primary failure. After that, recognition and the
 * language queries go straight to the fallback, while model preparation still targets the primary.
 * Fallback results are marked low-confidence with a warning. When both services fail, the two
 * errors are combined into one permanent exception.
 */
using System.Drawing;
using System.Threading;
using SnipLingo.Models;

namespace SnipLingo.Services;

/// <summary>Runs PaddleOCR by default and switches to system OCR when Paddle cannot initialize.</summary>
internal sealed class FallbackOcrService : ILocalOcrService, IWarmableOcrService
{
    private readonly ILocalOcrService _primary;
    private readonly ILocalOcrService _fallback;
    /// <summary>
    /// 0 while the primary is usable and 1 after a permanent failure. It is an int so that
    /// Volatile.Read and Interlocked.Exchange can share it across threads.
    /// </summary>
    private int _primaryUnavailable;
    private bool _disposed;

    public FallbackOcrService(ILocalOcrService primary, ILocalOcrService fallback)
    {
        _primary = primary;
        _fallback = fallback;
    }

    public IReadOnlyList<string> GetAvailableLanguageTags() =>
        Volatile.Read(ref _primaryUnavailable) == 0
            ? _primary.GetAvailableLanguageTags()
            : _fallback.GetAvailableLanguageTags();

    public IReadOnlyList<OcrLanguageModelStatus> GetLanguageModelStatuses() =>
        Volatile.Read(ref _primaryUnavailable) == 0
            ? _primary.GetLanguageModelStatuses()
            : _fallback.GetLanguageModelStatuses();

    /// <summary>
    /// Always goes to the primary, whatever the flag says.
    /// </summary>
    public Task EnsureLanguageModelAsync(
        string languageTag,
        IProgress<double>? progress,
        CancellationToken cancellationToken) =>
        _primary.EnsureLanguageModelAsync(languageTag, progress, cancellationToken);

    public void EnsureLanguageModelInBackground(string languageTag) =>
        _primary.EnsureLanguageModelInBackground(languageTag);

    public void EnsurePrimaryModelInBackground() => _primary.EnsurePrimaryModelInBackground();

    public void ReleaseUnusedModels()
    {
        _primary.ReleaseUnusedModels();
        _fallback.ReleaseUnusedModels();
    }

    public async Task<OcrTextResult> RecognizeAsync(Bitmap source, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Volatile.Read(ref _primaryUnavailable) != 0)
        {
            return await RecognizeWithFallbackAsync(source, cancellationToken, primaryFailure: null).ConfigureAwait(false);
        }

        // A non-permanent failure falls back for this call only, and the primary is tried again on
        // the next call. Other exception types, including cancellation, propagate unchanged.
        try
        {
            return await _primary.RecognizeAsync(source, cancellationToken).ConfigureAwait(false);
        }
        catch (OcrUnavailableException exception)
        {
            if (exception.IsPermanent)
            {
                Interlocked.Exchange(ref _primaryUnavailable, 1);
            }

            return await RecognizeWithFallbackAsync(source, cancellationToken, exception).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Skipped once the primary is marked down, or when the primary cannot warm up. A permanent
    /// failure here sets the flag, so the first recognition goes straight to the fallback.
    /// Transient failures still propagate to the caller.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Volatile.Read(ref _primaryUnavailable) != 0
            || _primary is not IWarmableOcrService warmable)
        {
            return;
        }

        try
        {
            await warmable.WarmUpAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OcrUnavailableException exception) when (exception.IsPermanent)
        {
            Interlocked.Exchange(ref _primaryUnavailable, 1);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _primary.Dispose();
        _fallback.Dispose();
    }

    /// <summary>
    /// When primaryFailure is null because the flag was already set, a fallback
    /// OcrUnavailableException escapes as is. When a primary failure is present, the fallback error
    /// is wrapped together with it and marked permanent. A successful result is copied with the
    /// low-confidence flag and the warning set.
    /// </summary>
    private async Task<OcrTextResult> RecognizeWithFallbackAsync(
        Bitmap source,
        CancellationToken cancellationToken,
        OcrUnavailableException? primaryFailure)
    {
        try
        {
            OcrTextResult result = await _fallback.RecognizeAsync(source, cancellationToken).ConfigureAwait(false);
            return result with
            {
                IsLikelyLowConfidence = true,
                WarningMessage = "PaddleOCR 当前不可用，已临时使用 Windows OCR，请核对原文。"
            };
        }
        catch (OcrUnavailableException fallbackFailure) when (primaryFailure is not null)
        {
            throw new OcrUnavailableException(
                "PaddleOCR 无法启动，Windows OCR 兜底也不可用：" + fallbackFailure.Message,
                new AggregateException(primaryFailure, fallbackFailure),
                isPermanent: true);
        }
    }
}
