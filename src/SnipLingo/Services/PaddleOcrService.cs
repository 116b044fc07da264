/*
 * Runs local OCR on a System.Drawing bitmap with RapidOcrNet PaddleOCR models and returns the
 * text, a language tag, a low-confidence flag and per-character scores. RecognizeAsync lets one
 * call through at a time via a one-slot semaphore, converts the bitmap to SkiaSharp and detects
 * text on a reduced copy. It may then redetect at full resolution or with a recovery engine.
 * SelectBestText re-reads single blocks or lines with Korean, script-specific or medium
 * recognizers, keeping a re-reading only when scoring rules favour it. Models are built lazily and
 * cached in fields, then released on idle, on request, on a config change or on disposal, guarded
 * by the same semaphore. Static fields hold the global settings and diagnostics hooks that every
 * instance shares.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RapidOcrNet;
using SkiaSharp;
using SnipLingo.Models;

namespace SnipLingo.Services;

internal sealed partial class PaddleOcrService : ILocalOcrService, IDisposable, IWarmableOcrService
{
    /// <summary>
    /// Display names for the main engine; EngineName is set to one of them whenever the main engine
    /// is built, and the medium-only branches compare against it.
    /// </summary>
    internal const string SmallEngineName = "PaddleOCR PP-OCRv6 Small";
    internal const string MediumEngineName = "PaddleOCR PP-OCRv6 Medium";
    internal const string TinyEngineName = "PaddleOCR PP-OCRv6 Tiny";
    /// <summary>
    /// Compared with _engineConfigVersion in GetOrCreateEngine; changing it makes the next
    /// recognition or warm-up throw away the cached engine and every on-demand model and build them
    /// again.
    /// </summary>
    internal static int OcrModelConfigVersion;
    /// <summary>
    /// Static, so it reflects the last main engine any instance built; it reads Small before any
    /// engine exists.
    /// </summary>
    internal static string EngineName { get; private set; } = SmallEngineName;
    /// <summary>
    /// Read on every call; flipping it makes GetOrCreateEngine rebuild because _engineUsesTurbo no
    /// longer matches, and while set it switches off Korean, script, enhanced and fragmented-line
    /// re-reading.
    /// </summary>
    internal static bool TurboModeEnabled = false;
    /// <summary>
    /// Language tags whose models must not be loaded on demand; assigning a new set replaces the
    /// comparer too, so lookups follow whatever comparer that set was built with.
    /// </summary>
    internal static HashSet<string> DisabledOcrModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    internal static bool IsOcrModelDisabled(string languageTag)
    {
        return DisabledOcrModels.Contains(languageTag);
    }

    /// <summary>
    /// Half the logical processors, clamped to 1..4; for example 12 processors give 6, clamped to
    /// 4, and 1 processor gives 0, clamped to 1.
    /// </summary>
    private static int GetDefaultInferenceThreadCount()
    {
        return Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
    }

    /// <summary>
    /// Languages served by the bundled base models; GetAvailableLanguageTags lists them ahead of
    /// any downloaded language.
    /// </summary>
    private static readonly string[] CoreLanguageTags = ["zh-Hans", "zh-Hant", "en", "ja"];
    private readonly int _inferenceThreadCount;
    private readonly bool _enableCpuMemoryArena;
    private readonly OcrModelDownloader _downloader;
    /// <summary>
    /// Cached result of GetAvailableLanguageTags; set back to null after a download attempt or a
    /// model release so the next call checks the disk again.
    /// </summary>
    private IReadOnlyList<string>? _cachedLanguageTags;

    /// <summary>
    /// Main detection and recognition engine; _engineUsesTurbo and _engineConfigVersion record the
    /// settings it was built with so GetOrCreateEngine can tell when it is stale.
    /// </summary>
    private RapidOcr? _engine;
    private bool _engineUsesTurbo;
    private int _engineConfigVersion;
    /// <summary>
    /// Engine pairing the detector with the bundled Small recognizer, used only to retry when the
    /// medium engine finds no blocks.
    /// </summary>
    private RapidOcr? _recoveryDetectEngine;
    private TextRecognizer? _koreanRecognizer;
    /// <summary>
    /// May hold the main engine's own internal recognizer obtained by reflection;
    /// _enhancedRecognizerShared marks that case so on-demand cleanup detaches it instead of
    /// disposing it.
    /// </summary>
    private TextRecognizer? _enhancedRecognizer;
    private bool _enhancedRecognizerShared;
    /// <summary>
    /// 0 while live, 1 once Dispose has run; set with Interlocked.Exchange and read with
    /// Volatile.Read so a second Dispose does nothing and later calls throw.
    /// </summary>
    private int _disposeRequested;

    /// <summary>
    /// Detection runs on a reduced copy when the image exceeds either limit;
    /// CreateReducedDetectionBitmap computes the scale.
    /// </summary>
    private const int FastDetectionMaxSideLength = 2_048;
    private const int FastDetectionMaxPixels = 2_400_000;
    /// <summary>
    /// Average character score below which a reduced-image detection is retried at full resolution;
    /// it is also the bar for routing longer ASCII blocks to the Korean recognizer.
    /// </summary>
    private const float FullResolutionFallbackConfidence = 0.68f;
    /// <summary>
    /// Options shared by every Detect call: the PPOCRv6 preset with its max side length and its
    /// text, box-score and box thresholds overridden.
    /// </summary>
    private static readonly RapidOcrOptions RecognitionOptions = RapidOcrOptions.PPOCRv6 with
    {
        MaxSideLen = 4_096,
        TextScore = 0.30f,
        BoxScoreThresh = 0.30f,
        BoxThresh = 0.20f
    };
    /// <summary>
    /// Global switches: handwriting preprocessing adds preprocessed and binarized re-reads, and
    /// either switch lets ShouldAttemptEnhancedRecognition send blocks to the medium recognizer.
    /// </summary>
    internal static bool HandwritingPreprocessingEnabled = false;
    internal static bool EnhancedRecognitionEnabled = false;
    /// <summary>
    /// Optional dictionary check; when set, readings with fewer unknown lowercase words win in the
    /// preprocessed and enhanced comparisons.
    /// </summary>
    internal static Func<string, bool>? EnglishWordLookup;
    /// <summary>
    /// Counters raised per block in SelectBestTextCore: one when the enhanced recognizer is tried,
    /// one when its reading is adopted.
    /// </summary>
    internal static int EnhancedAttemptCount;
    internal static int EnhancedAdoptionCount;
    /// <summary>
    /// Optional callbacks; when null the diagnostic strings are not built.
    /// </summary>
    internal static Action<string>? EnhancedDiagnostics;
    internal static Action<string>? DetectionDiagnostics;
    /// <summary>
    /// Order in which script recognizers are tried on a block; the first accepted reading wins, so
    /// earlier entries take precedence when several scripts are ready.
    /// </summary>
    private static readonly string[] ScriptModelPriorityOrder =
    [
        "eslav",
        "cyrillic",
        "arabic",
        "devanagari",
        "th",
        "ta",
        "te"
    ];
    /// <summary>
    /// Whole-image pass order: the per-block scripts followed by Greek and Latin, which
    /// GetCandidateScriptTags never offers per block, so they are only tried as full engines.
    /// </summary>
    private static readonly string[] ScriptFullPassPriorityOrder =
    [
        .. ScriptModelPriorityOrder,
        "el",
        "latin"
    ];
    /// <summary>
    /// 4x5 color matrix that writes the same weighted sum of R, G and B into each color channel and
    /// keeps alpha, giving grayscale whose first byte per pixel is enough for a histogram.
    /// </summary>
    private static readonly float[] LuminanceColorMatrix =
    [
        0.2126f, 0.7152f, 0.0722f, 0, 0,
        0.2126f, 0.7152f, 0.0722f, 0, 0,
        0.2126f, 0.7152f, 0.0722f, 0, 0,
        0, 0, 0, 1, 0
    ];
    /// <summary>
    /// 3x3 sharpen kernel: the centre 5 minus four neighbours sums to 1, so flat areas keep their
    /// value while edges are amplified.
    /// </summary>
    private static readonly float[] SharpenKernel =
    [
        0, -1, 0,
        -1, 5, -1,
        0, -1, 0
    ];
    /// <summary>
    /// One-slot gate: recognition, warm-up, release and dispose take it before touching the model
    /// fields, so only one of them works on the models at a time.
    /// </summary>
    private readonly SemaphoreSlim _inferenceGate = new(1, 1);
    /// <summary>
    /// Korean, script and enhanced models are dropped at the start of a recognition when the
    /// previous one ended at least this long ago.
    /// </summary>
    private const int OnDemandIdleTimeoutMinutes = 1;
    /// <summary>
    /// Per-language caches with case-insensitive keys, filled lazily and emptied together by
    /// DisposeOnDemandRecognizers and DisposeEngines.
    /// </summary>
    private readonly Dictionary<string, TextRecognizer> _scriptRecognizers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RapidOcr> _scriptEngines = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at construction time, so the first recognition is not treated as idle.
    /// </summary>
    private DateTimeOffset _lastRecognitionEndedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Each line record carries recognized text with its per-character scores; TextSelection is the
    /// chosen reading plus which extra recognizers produced it.
    /// </summary>
    private sealed record KoreanLine(string Text, IReadOnlyList<float> Scores);
    private sealed record EnhancedLine(string Text, IReadOnlyList<float> Scores);
    private sealed record ScriptLine(string Text, IReadOnlyList<float> Scores);
    private sealed record ScriptLineResult(string LanguageTag, string Text, IReadOnlyList<float> Scores);
    private sealed record TextSelection(
        string Text,
        float? Confidence,
        bool UsedKoreanRecognizer,
        bool UsedEnhancedRecognizer,
        string? UsedScriptLanguageTag = null,
        IReadOnlyList<float>? CharScores = null);

    /// <summary>
    /// Platform memory copy used by the row-by-row path of ConvertToSkiaBitmap.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", SetLastError = false)]
    private static extern void CopyMemory(nint destination, nint source, nuint length);

    /// <summary>
    /// Default setup: thread count from the processor count, with the ONNX Runtime CPU memory arena
    /// off.
    /// </summary>
    public PaddleOcrService()
        : this(GetDefaultInferenceThreadCount(), enableCpuMemoryArena: false)
    {
    }

    internal PaddleOcrService(int inferenceThreadCount, bool enableCpuMemoryArena, OcrModelDownloader? downloader = null)
    {
        // Clamped again here, so callers passing 0 or 16 get 1 or 4 threads per model.
        _inferenceThreadCount = Math.Clamp(inferenceThreadCount, 1, 4);
        _enableCpuMemoryArena = enableCpuMemoryArena;
        _downloader = downloader ?? OcrModelDownloader.CreateDefault();
    }

    /// <summary>
    /// Builds the list once per cache lifetime: core tags, Korean when its model exists, then every
    /// downloadable language that is ready. Korean is skipped in the loop because it was handled
    /// above. The enhanced tag is skipped because its model is the medium recognizer that
    /// GetOrCreateEngine and GetOrCreateEnhancedRecognizer use.
    /// </summary>
    public IReadOnlyList<string> GetAvailableLanguageTags()
    {
        if (_cachedLanguageTags is not null)
        {
            return _cachedLanguageTags;
        }

        var tags = new List<string>(CoreLanguageTags);
        if (IsKoreanModelAvailable())
        {
            tags.Add(OcrModelCatalog.KoreanLanguageTag);
        }

        foreach (var definition in OcrModelCatalog.DownloadableModels)
        {
            if (definition.LanguageTag is OcrModelCatalog.KoreanLanguageTag or OcrModelCatalog.EnhancedLanguageTag)
            {
                continue;
            }

            if (_downloader.IsLanguageModelReady(definition.LanguageTag))
            {
                tags.Add(definition.LanguageTag);
            }
        }

        _cachedLanguageTags = tags;
        return tags;
    }

    /// <summary>
    /// Statuses come from the downloader; when the Korean files sit in the bundled v5 folder, the
    /// Korean entry is replaced with a Ready status even if the downloader has not fetched it.
    /// </summary>
    public IReadOnlyList<OcrLanguageModelStatus> GetLanguageModelStatuses()
    {
        var statuses = _downloader.GetStatuses().ToList();
        if (HasLegacyKoreanModelFiles())
        {
            var koreanIndex = statuses.FindIndex(status => status.LanguageTag.Equals(OcrModelCatalog.KoreanLanguageTag, StringComparison.OrdinalIgnoreCase));
            if (koreanIndex >= 0)
            {
                statuses[koreanIndex] = OcrModelCatalog.CreateKoreanStatus(OcrLanguageModelState.Ready, 1, null);
            }
        }

        return statuses;
    }

    public async Task EnsureLanguageModelAsync(string languageTag, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        try
        {
            // Tags without a catalog definition are ignored, and the call completes without
            // downloading anything.
            if (_downloader.HasDefinition(languageTag))
            {
                await _downloader.EnsureAsync(languageTag, progress, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so a finished or partly finished
            // download is picked up by the next tag query.
            _cachedLanguageTags = null;
        }
    }

    /// <summary>
    /// Only queues the download; no result or progress comes back to the caller.
    /// </summary>
    public void EnsureLanguageModelInBackground(string languageTag)
    {
        if (_downloader.HasDefinition(languageTag))
        {
            _downloader.EnsureInBackground(languageTag);
        }
    }

    public async Task<OcrTextResult> RecognizeAsync(Bitmap source, CancellationToken cancellationToken)
    {
        // Disposal is checked before and again after waiting on the gate, because Dispose may run
        // while this call is waiting.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeRequested) != 0, this);
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();

        await _inferenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeRequested) != 0, this);
            // Idle on-demand models are freed before the new run, so an old Korean or script model
            // is reloaded if this run needs it again.
            ReleaseIdleOnDemandRecognizers();
            // CancellationToken.None is passed so the task is started regardless of the token;
            // cancellation is seen only by RecognizeCore's own checks.
            return await Task.Run(() => RecognizeCore(source, cancellationToken), CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally
        {
            // Recorded even when the run fails, so the idle timer restarts from the end of every
            // attempt.
            _lastRecognitionEndedAt = DateTimeOffset.UtcNow;
            _inferenceGate.Release();
        }
    }

    /// <summary>
    /// Drops the main and recovery engines and every on-demand model, so the next recognition
    /// rebuilds them.
    /// </summary>
    private void DisposeEngineAndOnDemand()
    {
        try { _engine?.Dispose(); } catch { }
        _engine = null;
        _recoveryDetectEngine?.Dispose();
        _recoveryDetectEngine = null;
        DisposeOnDemandRecognizers();
    }

    /// <summary>
    /// Release model instances so their memory can be returned to the OS.
    /// The model files stay on disk and are loaded again on the next recognition.
    /// </summary>
    public void ReleaseUnusedModels()
    {
        _cachedLanguageTags = null; // Invalidate language tag cache so fresh check on next recognition
        // When no recognition holds the gate the models are freed now; otherwise the release is
        // queued behind the gate and this call returns at once.
        if (_inferenceGate.Wait(timeout: TimeSpan.Zero))
        {
            try
            {
                DisposeEngineAndOnDemand();
            }
            finally
            {
                _inferenceGate.Release();
            }

            return;
        }

        _ = ReleaseUnusedModelsAfterInferenceAsync();
    }

    /// <summary>
    /// Fire-and-forget continuation that waits for the running recognition to leave the gate and
    /// then frees the models.
    /// </summary>
    private async Task ReleaseUnusedModelsAfterInferenceAsync()
    {
        try
        {
            await _inferenceGate.WaitAsync().ConfigureAwait(false);
            DisposeEngineAndOnDemand();
        }
        finally
        {
            _inferenceGate.Release();
        }
    }

    /// <summary>
    /// Compares now with the end of the previous recognition; a call 30 seconds after it keeps the
    /// models, one 90 seconds later drops them first.
    /// </summary>
    private void ReleaseIdleOnDemandRecognizers()
    {
        if (DateTimeOffset.UtcNow - _lastRecognitionEndedAt < TimeSpan.FromMinutes(OnDemandIdleTimeoutMinutes))
        {
            return;
        }

        DisposeOnDemandRecognizers();
    }

    /// <summary>
    /// Each dispose is wrapped so one failing model does not stop the rest. A shared enhanced
    /// recognizer is only detached, because it belongs to the main engine, which this method keeps.
    /// </summary>
    private void DisposeOnDemandRecognizers()
    {
        try { _koreanRecognizer?.Dispose(); } catch { }
        _koreanRecognizer = null;
        if (!_enhancedRecognizerShared)
        {
            try { _enhancedRecognizer?.Dispose(); } catch { }
        }
        _enhancedRecognizer = null;
        _enhancedRecognizerShared = false;
        foreach (var recognizer in _scriptRecognizers.Values)
        {
            try { recognizer.Dispose(); } catch { }
        }
        _scriptRecognizers.Clear();
        foreach (var engine in _scriptEngines.Values)
        {
            try { engine.Dispose(); } catch { }
        }
        _scriptEngines.Clear();
        try { _recoveryDetectEngine?.Dispose(); } catch { }
        _recoveryDetectEngine = null;
    }

    /// <summary>
    /// Builds the main engine ahead of the first recognition, under the same gate and disposal
    /// checks as RecognizeAsync.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeRequested) != 0, this);
        await _inferenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeRequested) != 0, this);
            // GetOrCreateEngine may read files and start ONNX sessions, so it runs on the thread
            // pool.
            await Task.Run(GetOrCreateEngine, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _inferenceGate.Release();
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first Dispose do the work; later RecognizeAsync and
        // WarmUpAsync calls throw ObjectDisposedException.
        if (Interlocked.Exchange(ref _disposeRequested, 1) != 0)
        {
            return;
        }

        // When the gate is free the models go now; otherwise DisposeAfterInferenceAsync waits for
        // the running recognition and disposes after it.
        if (_inferenceGate.Wait(timeout: TimeSpan.Zero))
        {
            try
            {
                DisposeEngines();
            }
            finally
            {
                _inferenceGate.Release();
            }

            return;
        }

        _ = DisposeAfterInferenceAsync();
    }

    private async Task DisposeAfterInferenceAsync()
    {
        // Set only after WaitAsync succeeds, so Release is called only for a slot actually taken.
        var releaseRequired = false;
        try
        {
            await _inferenceGate.WaitAsync().ConfigureAwait(false);
            releaseRequired = true;
            DisposeEngines();
        }
        catch
        {
            // Disposal never throws into the caller. Process shutdown reclaims the model resources.
        }
        finally
        {
            if (releaseRequired)
            {
                _inferenceGate.Release();
            }
        }
    }

    /// <summary>
    /// Final teardown of every model and of the downloader; each model dispose is wrapped so the
    /// rest still run if one fails.
    /// </summary>
    private void DisposeEngines()
    {
        try { _enhancedRecognizer?.Dispose(); } catch { }
        try { _koreanRecognizer?.Dispose(); } catch { }
        try { _engine?.Dispose(); } catch { }
        try { _recoveryDetectEngine?.Dispose(); } catch { }
        _enhancedRecognizer = null;
        _koreanRecognizer = null;
        _engine = null;
        _recoveryDetectEngine = null;
        foreach (var scriptRecognizer in _scriptRecognizers.Values) { try { scriptRecognizer.Dispose(); } catch { } }
        _scriptRecognizers.Clear();
        foreach (var scriptEngine in _scriptEngines.Values) { try { scriptEngine.Dispose(); } catch { } }
        _scriptEngines.Clear();
        _downloader.Dispose();
    }

    /// <summary>
    /// Converts the image, detects on a reduced copy, may redetect at full resolution or with the
    /// recovery engine, then picks the best text. detectionSource tracks the bitmap whose
    /// coordinates the final block boxes refer to, because later crops are cut from that bitmap
    /// with those boxes.
    /// </summary>
    private OcrTextResult RecognizeCore(Bitmap source, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The handle may hold a lock on the source Bitmap's pixels; disposing it at the end of the
        // method unlocks them after every crop is done.
        using var skiaBitmap = ConvertToSkiaBitmap(source);
        var skSource = skiaBitmap.Bitmap;

        var engine = GetOrCreateEngine();
        // Null when the image is within both limits; detection then runs on the original.
        using var detectionBitmap = CreateReducedDetectionBitmap(skSource);
        var detectionSource = detectionBitmap ?? skSource;
        RapidOcrNet.OcrResult result;
        try
        {
            result = engine.Detect(detectionSource, RecognitionOptions);
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
        {
            // Detection failures become a non-permanent OcrUnavailableException; cancellation and
            // out-of-memory pass through unchanged.
            throw new OcrUnavailableException("PaddleOCR 本次识别失败，已尝试切换到 Windows OCR。", error, isPermanent: false);
        }
        // A full-resolution retry happens only when a reduced copy was used and the reduced result
        // is empty, below 0.68, or, outside turbo mode, broken into short pieces.
        if (detectionBitmap is not null &&
            (ShouldRetryAtFullResolution(result) || (!TurboModeEnabled && LooksFragmented(result))))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                result = engine.Detect(skSource, RecognitionOptions);
                // The crop source switches to the original because the new block boxes are in
                // full-resolution coordinates.
                detectionSource = skSource;
            }
            catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
            {
                throw new OcrUnavailableException("PaddleOCR full-resolution retry failed.", error, isPermanent: false);
            }
        }

        // Retry with the small recognizer when the medium engine found no text
        if ((result.TextBlocks is null || result.TextBlocks.Length == 0) && EngineName == MediumEngineName)
        {
            // Errors from the recovery engine are swallowed and its result is taken only when it
            // found blocks, so the empty result stands otherwise.
            var retryEngine = GetOrCreateRecoveryDetectEngine();
            if (retryEngine is not null)
            {
                try
                {
                    var retryResult = retryEngine.Detect(detectionSource, RecognitionOptions);
                    if (retryResult.TextBlocks is not null && retryResult.TextBlocks.Length > 0)
                        result = retryResult;
                }
                catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException) { }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Reports the detection that SelectBestText will work from, after every retry.
        ReportDetection(result);
        var selected = SelectBestText(detectionSource, result, cancellationToken);
        var recognizedText = selected.Text.Trim();
        // The tag comes from the characters of the final text, not from the model that read it.
        var languageTag = DetectLanguageTag(recognizedText);
        // A null confidence, meaning no finite scores, does not count as low; 0.71 is low, 0.72 is
        // not.
        var isLowConfidence = selected.Confidence is < 0.72f;

        return new OcrTextResult(
            recognizedText,
            languageTag,
            isLowConfidence,
            GetAvailableLanguageTags(),
            BuildEngineName(selected),
            null,
            selected.CharScores);
    }

    /// <summary>
    /// Empty detection always asks for a retry; otherwise the average of all finite character
    /// scores is compared with 0.68, so 0.65 retries and 0.70 does not. A null average does not
    /// retry.
    /// </summary>
    private static bool ShouldRetryAtFullResolution(RapidOcrNet.OcrResult result)
    {
        if (result.TextBlocks is null || result.TextBlocks.Length == 0)
        {
            return true;
        }

        var confidence = CalculateConfidence(result.TextBlocks);
        return confidence is < FullResolutionFallbackConfidence;
    }

    /// <summary>
    /// True when there are at least two blocks and every one trims to fewer than 7 characters, such
    /// as "Hel", "lo wor", "ld". A null block list gives a null comparison, which is false.
    /// </summary>
    private static bool LooksFragmented(RapidOcrNet.OcrResult result)
    {
        var blocks = result.TextBlocks;
        return blocks?.Length >= 2 && blocks.All(block => ((block.Text?.Trim().Length) ?? 0) < 7);
    }

    private static void ReportDetection(RapidOcrNet.OcrResult result)
    {
        if (DetectionDiagnostics is null)
        {
            return;
        }
        // Shows at most 12 blocks, each with its text and average character score.
        var blocks = result.TextBlocks ?? [];
        var summary = blocks.Length == 0
            ? "blocks=0"
            : $"blocks={blocks.Length}: " + string.Join(" | ", blocks.Take(12).Select(block =>
            {
                var text = block.Text ?? string.Empty;
                string conf;
                var scores = block.CharScores;
                if (scores is { Length: > 0 })
                {
                    conf = $"avg={scores.Average():F2}";
                }
                else
                {
                    conf = "no-scores";
                }
                return $"[{text}] ({conf})";
            }));
        DetectionDiagnostics(summary);
    }

    /// <summary>
    /// Returns a scaled copy whose longest side and pixel count both fit the limits, or null when
    /// no reduction is needed. For 4000x3000 (12,000,000 pixels) the side scale is 2048/4000 =
    /// 0.512 and the pixel scale is sqrt(2,400,000/12,000,000) ≈ 0.447; the smaller one wins,
    /// giving about 1789x1342.
    /// </summary>
    private static SKBitmap? CreateReducedDetectionBitmap(SKBitmap source)
    {
        var pixels = (long)source.Width * source.Height;
        var longestSide = Math.Max(source.Width, source.Height);
        if (pixels <= FastDetectionMaxPixels && longestSide <= FastDetectionMaxSideLength)
        {
            return null;
        }

        var scale = Math.Min(
            FastDetectionMaxSideLength / (double)longestSide,
            Math.Sqrt(FastDetectionMaxPixels / (double)pixels));
        // Skips a near-1 scale, where rounding would give an almost identical copy.
        if (scale >= 0.999)
        {
            return null;
        }

        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        var reduced = new SKBitmap(new SKImageInfo(width, height, source.ColorType, source.AlphaType, source.ColorSpace));
        try
        {
            using var canvas = new SKCanvas(reduced);
            // White fill, so transparent source pixels read as background.
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(
                source,
                new SKRect(0, 0, width, height));
            return reduced;
        }
        catch
        {
            reduced.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Results under 4 characters skip fragmented-line recovery. Otherwise a recovered line
    /// replaces the whole selection only when TryRecoverFragmentedLines finds one it judges better.
    /// </summary>
    private TextSelection SelectBestText(SKBitmap source, RapidOcrNet.OcrResult primaryResult, CancellationToken cancellationToken)
    {
        var primary = SelectBestTextCore(source, primaryResult, cancellationToken);
        if (string.IsNullOrWhiteSpace(primary.Text) || primary.Text.Length < 4)
        {
            return primary;
        }

        return TryRecoverFragmentedLines(source, primaryResult.TextBlocks ?? [], primary, cancellationToken) ?? primary;
    }

    /// <summary>
    /// Decides per block between the primary reading and re-readings by the Korean recognizer, a
    /// script recognizer or the enhanced recognizer, in that order, taking the first one accepted.
    /// Each block keeps its box top, bottom and left so BuildMergedTextWithScores can rebuild the
    /// lines. When no block was replaced, the primary merged text and its own confidence come back
    /// unchanged.
    /// </summary>
    private TextSelection SelectBestTextCore(SKBitmap source, RapidOcrNet.OcrResult primaryResult, CancellationToken cancellationToken)
    {
        var (mergedPrimaryText, primaryScores) = BuildLineMergedTextWithScores(primaryResult.TextBlocks!);
        var primaryConfidence = CalculateConfidence(primaryResult.TextBlocks);
        if (primaryResult.TextBlocks is null || primaryResult.TextBlocks.Length == 0)
        {
            // With no blocks at all, outside turbo mode every ready script engine is tried on the
            // whole image before returning the empty primary text.
            var fullPass = TurboModeEnabled ? null : TryFullPassWithScriptEngines(source, cancellationToken, null);
            if (fullPass is not null)
            {
                return fullPass;
            }
            return new TextSelection(mergedPrimaryText, primaryConfidence, false, false, null, primaryScores);
        }

        // The Korean recognizer is loaded only when at least one block would be routed to it; a
        // null recognizer skips Korean routing for every block.
        var koreanRecognizer = !TurboModeEnabled && primaryResult.TextBlocks.Any(ShouldRouteToKoreanRecognizer) ? GetOrCreateKoreanRecognizer() : null;
        // Computed once per recognition; empty in turbo mode, which turns off per-block script
        // re-reading.
        IReadOnlyList<string> readyScriptTags = TurboModeEnabled ? [] : GetReadyScriptLanguageTags();
        var resultBoxes = new List<(float Top, float Bottom, float Left, string Text, IReadOnlyList<float>? CharScores)>();
        var allScores = new List<float>();
        var usesKorean = false;
        var usesEnhanced = false;
        string? usedScriptLanguageTag = null;

        foreach (var block in primaryResult.TextBlocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var primaryText = block.Text?.Trim() ?? string.Empty;
            float top, left, bottom;
            // Blocks without a four-point box get a zero box, so they sort into the top line, at
            // its left edge, when merged.
            if (block.BoxPoints is not { Length: >= 4 })
            {
                top = 0f;
                left = 0f;
                bottom = 0f;
            }
            else
            {
                top = block.BoxPoints.Min(point => point.Y);
                left = block.BoxPoints.Min(point => point.X);
                bottom = block.BoxPoints.Max(point => point.Y);
            }

            if (koreanRecognizer is not null && ShouldRouteToKoreanRecognizer(block))
            {
                KoreanLine? result = null;
                try
                {
                    result = TryRecognizeKoreanLine(source, block, koreanRecognizer);
                }
                catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
                {
                    result = null;
                }

                // An accepted Korean line skips the script and enhanced checks for this block.
                if (result is not null && ShouldUseKoreanLine(primaryText, block.CharScores, result))
                {
                    resultBoxes.Add((top, bottom, left, result.Text, result.Scores));
                    AddScores(allScores, result.Scores);
                    usesKorean = true;
                    continue;
                }
            }

            // Script recognizers run on every block the Korean recognizer did not take; the tag of
            // the last block accepted by a script model is the one reported and used for the full
            // pass below.
            var scriptLineResult = TryRecognizeBlockWithScriptModels(source, block, primaryText, readyScriptTags);
            if (scriptLineResult is not null)
            {
                resultBoxes.Add((top, bottom, left, scriptLineResult.Text, scriptLineResult.Scores));
                AddScores(allScores, scriptLineResult.Scores);
                usedScriptLanguageTag = scriptLineResult.LanguageTag;
            }
            else
            {
                // The enhanced recognizer is tried only when no script model took the block and
                // the block passes ShouldAttemptEnhancedRecognition.
                if (ShouldAttemptEnhancedRecognition(block))
                {
                    EnhancedAttemptCount++;
                    var enhancedRecognizer = GetOrCreateEnhancedRecognizer();
                    if (enhancedRecognizer is null)
                    {
                        // The block keeps its primary reading, and the missing recognizer is
                        // reported to the diagnostics hook.
                        EnhancedDiagnostics?.Invoke($"block[{primaryText}] -> <增强识别器未加载>");
                    }
                    else
                    {
                        EnhancedLine? enhanced = null;
                        try
                        {
                            enhanced = TryRecognizeEnhancedLine(source, block, enhancedRecognizer);
                        }
                        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
                        {
                            enhanced = null;
                        }

                        if (enhanced is not null && ShouldUseEnhancedLine(primaryText, block.CharScores, enhanced))
                        {
                            EnhancedAdoptionCount++;
                            resultBoxes.Add((top, bottom, left, enhanced.Text, enhanced.Scores));
                            AddScores(allScores, enhanced.Scores);
                            usesEnhanced = true;
                            continue;
                        }

                        EnhancedDiagnostics?.Invoke(
                            $"block[{primaryText}] -> enhanced[{enhanced?.Text ?? "<null>"}] " +
                            $"conf primary={FormatScore(AverageScores(block.CharScores))} " +
                            $"enhanced={FormatScore(AverageScores(enhanced?.Scores))} adopted=False");
                    }
                }
                // Fallback for this block: the primary reading and scores as detected.
                resultBoxes.Add((top, bottom, left, primaryText, block.CharScores));
                AddScores(allScores, block.CharScores);
            }
        }

        var (combinedText, combinedScores) = BuildMergedTextWithScores(resultBoxes);

        // When a script model was used, also run a full pass with that script's engine and prefer it if it reads more script characters
        if (usedScriptLanguageTag is not null)
        {
            // Only the script just used is tried on the whole image, and that reading wins when it
            // contains more characters of that script than the block-by-block text. For example,
            // 10 Cyrillic letters from the blocks against 14 from the full pass returns the full
            // pass.
            var fullPass = TryFullPassWithScriptEngines(source, cancellationToken, usedScriptLanguageTag);
            if (fullPass is not null)
            {
                var fullPassTag = fullPass.UsedScriptLanguageTag;
                if (fullPassTag is not null)
                {
                    var fullPassScriptCount = fullPass.Text.Count(c => IsScriptCharacter(fullPassTag, c));
                    var combinedScriptCount = combinedText.Count(c => IsScriptCharacter(fullPassTag, c));
                    if (fullPassScriptCount > combinedScriptCount)
                    {
                        return fullPass;
                    }
                }
            }
        }

        // Nothing was replaced, so the primary selection is kept, including its confidence over
        // all blocks.
        if (!usesKorean && !usesEnhanced && usedScriptLanguageTag is null)
        {
            return new TextSelection(mergedPrimaryText, primaryConfidence, false, false, null, primaryScores);
        }

        // Confidence is the average of the raw per-block score lists, not of the merged list, so
        // the 1.0 fillers added for spaces do not raise it.
        return new TextSelection(
            combinedText,
            AverageScores(allScores),
            usesKorean,
            usesEnhanced,
            usedScriptLanguageTag,
            combinedScores);
    }

    /// <summary>
    /// Re-reads lines the detector split into pieces. Blocks are grouped by vertical overlap, and
    /// each fragmented group of at least two blocks is cropped as one rectangle and read by the
    /// enhanced recognizer. Candidates need at least 6 characters and an average score of 0.7 or
    /// more, and the longest wins. It replaces the current selection only if it is longer, or as
    /// long and more confident. The returned selection holds only that one line's text.
    /// </summary>
    private TextSelection? TryRecoverFragmentedLines(
        SKBitmap source,
        IReadOnlyList<TextBlock> blocks,
        TextSelection current,
        CancellationToken cancellationToken)
    {
        if (TurboModeEnabled)
        {
            return null;
        }
        var recognizer = GetOrCreateEnhancedRecognizer();
        if (recognizer is null)
        {
            return null;
        }
        var lines = GroupBlocksIntoLines(blocks);
        TextSelection? best = null;
        foreach (var line in lines)
        {
            if (line.Count < 2 || !LooksFragmented(line))
            {
                continue;
            }
            cancellationToken.ThrowIfCancellationRequested();
            var rect = UnionBox(line);
            using var crop = CreateRawCrop(source, rect);
            if (crop is null)
            {
                continue;
            }
            var recognized = RecognizeCropLine(recognizer, crop);
            if (recognized is null)
            {
                continue;
            }
            var text = recognized.Text.Trim();
            var confidence = AverageScores(recognized.Scores);
            if (text.Length < 6 || confidence is null or < 0.7f)
            {
                continue;
            }
            // For a best "hello world" (11 characters) at 0.8, another 11-character candidate at
            // 0.8 is skipped and one at 0.85 replaces it.
            if (best is not null && (text.Length < best.Text.Length || (text.Length == best.Text.Length && confidence <= best.Confidence)))
            {
                continue;
            }
            best = new TextSelection(text, confidence, false, false, null, recognized.Scores);
        }
        return best is not null && (best.Text.Length > current.Text.Length
            || (best.Text.Length == current.Text.Length && best.Confidence.GetValueOrDefault() > current.Confidence.GetValueOrDefault()))
            ? best
            : null;
    }

    /// <summary>
    /// Greedy grouping: each block joins the first line whose span overlaps its own vertical range
    /// within 2 pixels, otherwise it starts a new line. Line spans are recomputed from their
    /// members, so a line grows as blocks join. Blocks without four points are left out, which
    /// UnionBox relies on.
    /// </summary>
    private static List<List<TextBlock>> GroupBlocksIntoLines(IReadOnlyList<TextBlock> blocks)
    {
        var lines = new List<List<TextBlock>>();
        foreach (var block in blocks)
        {
            if (block.BoxPoints is not { Length: >= 4 })
            {
                continue;
            }
            var minY = block.BoxPoints.Min(point => point.Y);
            var bottom = block.BoxPoints.Max(point => point.Y);
            var matchedExisting = false;
            foreach (var line in lines)
            {
                var lineTop = line.Min(candidate => candidate.BoxPoints!.Min(point => point.Y));
                var lineBottom = line.Max(candidate => candidate.BoxPoints!.Max(point => point.Y));
                if (minY <= lineBottom + 2 && bottom >= lineTop - 2)
                {
                    line.Add(block);
                    matchedExisting = true;
                    break;
                }
            }
            if (!matchedExisting)
            {
                lines.Add([block]);
            }
        }
        return lines;
    }

    /// <summary>
    /// A line counts as fragmented when any non-empty block has at most 3 characters, or when every
    /// block is under 7 characters.
    /// </summary>
    private static bool LooksFragmented(List<TextBlock> line)
    {
        var texts = line.Select(block => block.Text?.Trim() ?? string.Empty).ToArray();
        var hasShortBlock = texts.Any(text => text.Length > 0 && text.Length <= 3);
        var allTiny = texts.All(text => text.Length < 7);
        return hasShortBlock || allTiny;
    }

    /// <summary>
    /// Bounding rectangle of every box in the line.
    /// </summary>
    private static SKRectI UnionBox(List<TextBlock> line)
    {
        var left = line.Min(block => block.BoxPoints!.Min(point => point.X));
        var top = line.Min(block => block.BoxPoints!.Min(point => point.Y));
        var right = line.Max(block => block.BoxPoints!.Max(point => point.X));
        var bottom = line.Max(block => block.BoxPoints!.Max(point => point.Y));
        return new SKRectI(left, top, right, bottom);
    }

    /// <summary>
    /// Pads 2 pixels left and top and 3 right and bottom, clamps to the bitmap, extracts the region
    /// and trims the light margin around the ink; returns null for an empty or unextractable
    /// region.
    /// </summary>
    private static SKBitmap? CreateRawCrop(SKBitmap source, SKRectI rect)
    {
        var left = Math.Max(0, rect.Left - 2);
        var top = Math.Max(0, rect.Top - 2);
        var right = Math.Min(source.Width, rect.Right + 3);
        var bottom = Math.Min(source.Height, rect.Bottom + 3);
        if (right <= left || bottom <= top)
        {
            return null;
        }
        var crop = new SKBitmap(new SKImageInfo(right - left, bottom - top, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (!source.ExtractSubset(crop, new SKRectI(left, top, right, bottom)))
        {
            crop.Dispose();
            return null;
        }
        var trimmed = TrimCropToInk(crop);
        // When trimming produced a new bitmap, the untrimmed crop is disposed here and only the
        // trimmed one goes back to the caller.
        if (!ReferenceEquals(trimmed, crop))
        {
            crop.Dispose();
            return trimmed;
        }
        return crop;
    }

    /// <summary>
    /// Drops blocks with blank text or no four-point box, then merges them by position; returns the
    /// text and per-character scores aligned with it.
    /// </summary>
    private static (string Text, List<float> Scores) BuildLineMergedTextWithScores(IReadOnlyList<TextBlock> blocks)
    {
        var items = new List<(float Top, float Bottom, float Left, string Text, IReadOnlyList<float>? CharScores)>(blocks.Count);
        foreach (var block in blocks)
        {
            var text = block.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text) || block.BoxPoints is not { Length: >= 4 })
            {
                continue;
            }
            var points = block.BoxPoints;
            items.Add((
                points.Min(point => point.Y),
                points.Max(point => point.Y),
                points.Min(point => point.X),
                text,
                block.CharScores));
        }
        return BuildMergedTextWithScores(items);
    }

    /// <summary>
    /// Text-only variant used by the whole-image script pass, which keeps only the text.
    /// </summary>
    private static string BuildLineMergedText(IReadOnlyList<TextBlock> blocks)
    {
        var items = new List<(float Top, float Bottom, float Left, string Text)>(blocks.Count);
        foreach (var block in blocks)
        {
            var text = block.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text) || block.BoxPoints is not { Length: >= 4 })
            {
                continue;
            }

            var points = block.BoxPoints;
            items.Add((points.Min(point => point.Y), points.Max(point => point.Y), points.Min(point => point.X), text));
        }

        return BuildMergedText(items);
    }

    private static string BuildMergedText(List<(float Top, float Bottom, float Left, string Text)> items)
    {
        return BuildMergedTextWithScores(
            items.Select(item => (item.Top, item.Bottom, item.Left, item.Text, (IReadOnlyList<float>?)null)).ToList())
            .Text;
    }

    /// <summary>
    /// Sorts boxes by top, then sweeps them into lines: a box joins the current line when its
    /// vertical range overlaps the line's range within 2 pixels, and the range widens to include
    /// it. Each line is sorted left to right and joined with spaces, and lines are joined with
    /// newlines. Scores get one entry per text character plus 1.0 per added space, and none for
    /// newlines. For example, "Hello" (top 10..30) and "world" (top 12..31) form "Hello world" with
    /// 11 scores.
    /// </summary>
    private static (string Text, List<float> Scores) BuildMergedTextWithScores(
        List<(float Top, float Bottom, float Left, string Text, IReadOnlyList<float>? CharScores)> items)
    {
        if (items.Count == 0)
        {
            return (string.Empty, []);
        }

        // Sorts the caller's list in place, so the caller's list is reordered.
        items.Sort((left, right) => left.Top.CompareTo(right.Top));
        var lines = new List<List<(float Left, string Text, IReadOnlyList<float>? CharScores)>>();
        var currentTop = items[0].Top;
        var currentBottom = items[0].Bottom;
        var current = new List<(float Left, string Text, IReadOnlyList<float>? CharScores)> { (items[0].Left, items[0].Text, items[0].CharScores) };

        for (var index = 1; index < items.Count; index++)
        {
            var item = items[index];
            if (item.Top <= currentBottom + 2 && item.Bottom >= currentTop - 2)
            {
                current.Add((item.Left, item.Text, item.CharScores));
                currentTop = Math.Min(currentTop, item.Top);
                currentBottom = Math.Max(currentBottom, item.Bottom);
                continue;
            }

            lines.Add(current);
            current = [(item.Left, item.Text, item.CharScores)];
            currentTop = item.Top;
            currentBottom = item.Bottom;
        }
        lines.Add(current);

        var builder = new StringBuilder();
        var scores = new List<float>();
        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var line = lines[lineIndex];
            line.Sort((left, right) => left.Left.CompareTo(right.Left));
            if (lineIndex > 0)
            {
                builder.Append(Environment.NewLine);
            }

            for (var itemIndex = 0; itemIndex < line.Count; itemIndex++)
            {
                if (itemIndex > 0)
                {
                    builder.Append(' ');
                    scores.Add(1f);
                }
                var item = line[itemIndex];
                builder.Append(item.Text);
                AppendAlignedScores(scores, item.Text, item.CharScores);
            }
        }
        return (builder.ToString(), scores);
    }

    /// <summary>
    /// Uses the block's own scores only when there are at least as many as characters, taking the
    /// first text.Length of them; otherwise every character gets 1.0. "abc" with 2 scores yields
    /// [1, 1, 1].
    /// </summary>
    private static void AppendAlignedScores(List<float> scores, string text, IReadOnlyList<float>? source)
    {
        if (source is null || source.Count < text.Length)
        {
            scores.AddRange(Enumerable.Repeat(1f, text.Length));
            return;
        }

        for (var index = 0; index < text.Length; index++)
        {
            scores.Add(source[index]);
        }
    }

    private static void AddScores(List<float> scores, IReadOnlyList<float>? source)
    {
        if (source is not null)
        {
            scores.AddRange(source);
        }
    }

    /// <summary>
    /// Downloadable models other than Korean and enhanced that are not disabled and whose files the
    /// downloader reports ready.
    /// </summary>
    private IReadOnlyList<string> GetReadyScriptLanguageTags()
    {
        return OcrModelCatalog.DownloadableModels
            .Where(definition => definition.LanguageTag is not OcrModelCatalog.KoreanLanguageTag and not OcrModelCatalog.EnhancedLanguageTag && !IsOcrModelDisabled(definition.LanguageTag) && _downloader.IsLanguageModelReady(definition.LanguageTag))
            .Select(definition => definition.LanguageTag)
            .ToList();
    }

    /// <summary>
    /// Cached after the first success; returns null when files are missing or initialization fails,
    /// and the caller then keeps its empty result.
    /// </summary>
    private RapidOcr? GetOrCreateRecoveryDetectEngine()
    {
        if (_recoveryDetectEngine is not null)
        {
            return _recoveryDetectEngine;
        }
        var modelSet = CreateBaseModelSet(
            Path.Combine(AppContext.BaseDirectory, "models", "v6", "PP-OCRv6_rec_small.onnx"),
            Path.Combine(AppContext.BaseDirectory, "models", "v6", "ppocrv6_dict.txt"));
        if (!File.Exists(modelSet.RecModelPath) || !File.Exists(modelSet.DetModelPath))
        {
            return null;
        }
        var engine = new RapidOcr();
        try
        {
            using var sessionOptions = CreateSessionOptions();
            engine.InitModels(modelSet, sessionOptions);
            _recoveryDetectEngine = engine;
            return engine;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            engine.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Returns the cached engine while its turbo flag and config version match the current globals;
    /// otherwise it disposes that engine with every on-demand model and builds a new one. Turbo
    /// prefers the downloaded Tiny set and falls back to Small, while normal mode uses Medium when
    /// it is downloaded and enabled, else Small. EngineName is updated to match. Missing files or
    /// failed initialization throw a permanent OcrUnavailableException; out-of-memory is rethrown
    /// as is.
    /// </summary>
    private RapidOcr GetOrCreateEngine()
    {
        if (_engine is not null)
        {
            if (_engineUsesTurbo == TurboModeEnabled && _engineConfigVersion == OcrModelConfigVersion)
            {
                return _engine;
            }
            DisposeEngineAndOnDemand();
        }

        if (TurboModeEnabled)
        {
            // Try Tiny first
            var tinyModelSet = CreateTinyModelSet();
            if (tinyModelSet is not null)
            {
                var tinyEngine = new RapidOcr();
                try
                {
                    using (var sessionOptions = CreateSessionOptions())
                    {
                        tinyEngine.InitModels(tinyModelSet, sessionOptions);
                    }
                    _engine = tinyEngine;
                    _engineUsesTurbo = true;
                    _engineConfigVersion = OcrModelConfigVersion;
                    EngineName = TinyEngineName;
                    return tinyEngine;
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // Tiny initialization failed, so control falls through to the Small fallback
                    // below.
                    tinyEngine.Dispose();
                }
            }
            else
            {
                // Turbo tiny missing — queue background download
                _downloader.EnsureInBackground(OcrModelCatalog.TinyLanguageTag);
            }

            // Fallback: Small det/rec so it works immediately
            var fallback = CreateBaseModelSet(
                Path.Combine(AppContext.BaseDirectory, "models", "v6", "PP-OCRv6_rec_small.onnx"),
                Path.Combine(AppContext.BaseDirectory, "models", "v6", "ppocrv6_dict.txt"));
            // A missing Small recognizer leaves turbo mode with no engine, which is reported as
            // permanent.
            if (!File.Exists(fallback.RecModelPath))
            {
                throw new OcrUnavailableException("极速模式模型未就绪，且 Small 兜底模型缺失，请稍后重试。", isPermanent: true);
            }
            var smallEngine = new RapidOcr();
            try
            {
                using (var sessionOptions = CreateSessionOptions())
                {
                    smallEngine.InitModels(fallback, sessionOptions);
                }
                _engine = smallEngine;
                // Still marked turbo, so this fallback is reused until turbo is turned off or the
                // config version changes; a Tiny model downloaded later is only picked up after
                // such a rebuild.
                _engineUsesTurbo = true;
                _engineConfigVersion = OcrModelConfigVersion;
                EngineName = SmallEngineName;
                return smallEngine;
            }
            catch (OutOfMemoryException)
            {
                smallEngine.Dispose();
                throw;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                smallEngine.Dispose();
                throw new OcrUnavailableException("PaddleOCR 模型或本机 ONNX Runtime 无法初始化。", error, isPermanent: true);
            }
        }

        var mediumRecognizerPath = GetMediumRecognizerPath();
        var usesMedium = mediumRecognizerPath is not null;
        var modelSet = CreateBaseModelSet(usesMedium ? mediumRecognizerPath! : Path.Combine(AppContext.BaseDirectory, "models", "v6", "PP-OCRv6_rec_small.onnx"), Path.Combine(AppContext.BaseDirectory, "models", "v6", "ppocrv6_dict.txt"));
        // Checks all four files and names the first missing one in the error.
        var missingPath = new[] { modelSet.DetModelPath, modelSet.ClsModelPath, modelSet.RecModelPath, modelSet.KeysPath }
            .FirstOrDefault(path => !File.Exists(path));
        if (missingPath is not null)
        {
            throw new OcrUnavailableException($"PaddleOCR 模型文件缺失：{Path.GetFileName(missingPath)}。", isPermanent: true);
        }

        var engine = new RapidOcr();
        try
        {
            using var sessionOptions = CreateSessionOptions();
            engine.InitModels(modelSet, sessionOptions);
            _engine = engine;
            _engineUsesTurbo = false;
            _engineConfigVersion = OcrModelConfigVersion;
            EngineName = usesMedium ? MediumEngineName : SmallEngineName;

            // Kick off background download for Medium if not yet available
            if (!usesMedium && !IsOcrModelDisabled(OcrModelCatalog.EnhancedLanguageTag))
            {
                _downloader.EnsureInBackground(OcrModelCatalog.EnhancedLanguageTag);
            }

            return engine;
        }
        catch (OutOfMemoryException)
        {
            engine.Dispose();
            _koreanRecognizer?.Dispose();
            _koreanRecognizer = null;
            throw;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            engine.Dispose();
            throw new OcrUnavailableException("PaddleOCR 模型或本机 ONNX Runtime 无法初始化。", error, isPermanent: true);
        }
    }

    /// <summary>
    /// Null unless the downloader reports Tiny ready and its detector, recognizer and dictionary
    /// files exist; the classifier comes from the bundled v5 folder.
    /// </summary>
    private RapidOcrModelSet? CreateTinyModelSet()
    {
        if (!_downloader.IsLanguageModelReady(OcrModelCatalog.TinyLanguageTag))
        {
            return null;
        }

        var definition = OcrModelCatalog.Tiny;
        var directory = _downloader.GetLanguageModelDirectory(OcrModelCatalog.TinyLanguageTag);
        var detPath = Path.Combine(directory, definition.DetectorFileName);
        var recPath = Path.Combine(directory, definition.RecognizerFileName);
        var keysPath = Path.Combine(directory, definition.DictionaryFileName);
        if (!File.Exists(detPath) || !File.Exists(recPath) || !File.Exists(keysPath))
        {
            return null;
        }

        return RapidOcrModelSet.PPOCRv6Tiny with
        {
            DetModelPath = detPath,
            ClsModelPath = Path.Combine(AppContext.BaseDirectory, "models", "v5", "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
            RecModelPath = recPath,
            KeysPath = keysPath
        };
    }

    /// <summary>
    /// Null when the enhanced model is disabled, not ready, or its medium recognizer file is
    /// absent.
    /// </summary>
    private string? GetMediumRecognizerPath()
    {
        if (IsOcrModelDisabled(OcrModelCatalog.EnhancedLanguageTag) || !_downloader.IsLanguageModelReady(OcrModelCatalog.EnhancedLanguageTag))
        {
            return null;
        }

        var path = Path.Combine(_downloader.GetLanguageModelDirectory(OcrModelCatalog.EnhancedLanguageTag), "PP-OCRv6_rec_medium.onnx");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Queues the download of the model the current mode prefers as its main recognizer; normal
    /// mode queues nothing when the enhanced model is disabled.
    /// </summary>
    public void EnsurePrimaryModelInBackground()
    {
        if (TurboModeEnabled)
        {
            _downloader.EnsureInBackground(OcrModelCatalog.TinyLanguageTag);
            return;
        }

        if (!IsOcrModelDisabled(OcrModelCatalog.EnhancedLanguageTag))
        {
            _downloader.EnsureInBackground(OcrModelCatalog.EnhancedLanguageTag);
        }
    }

    private TextRecognizer? GetOrCreateKoreanRecognizer()
    {
        if (IsOcrModelDisabled(OcrModelCatalog.KoreanLanguageTag))
        {
            return null;
        }

        if (_koreanRecognizer is not null)
        {
            return _koreanRecognizer;
        }

        // Uses the downloaded Korean directory when the downloader reports it ready, otherwise the
        // bundled v5 folder; if the files are missing there a background download is queued and
        // null is returned, so blocks keep their primary reading.
        var directory = _downloader.IsLanguageModelReady(OcrModelCatalog.KoreanLanguageTag)
            ? _downloader.GetLanguageModelDirectory(OcrModelCatalog.KoreanLanguageTag)
            : Path.Combine(AppContext.BaseDirectory, "models", "v5");
        var modelPath = Path.Combine(directory, "korean_PP-OCRv5_rec_mobile.onnx");
        var keysPath = Path.Combine(directory, "ppocrv5_korean_dict.txt");
        if (!File.Exists(modelPath) || !File.Exists(keysPath))
        {
            _downloader.EnsureInBackground(OcrModelCatalog.KoreanLanguageTag);
            return null;
        }
        var recognizer = new TextRecognizer();
        try
        {
            using var sessionOptions = CreateSessionOptions();
            recognizer.InitModel(modelPath, keysPath, sessionOptions);
            _koreanRecognizer = recognizer;
            return recognizer;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            recognizer.Dispose();
            return null;
        }
    }

    private TextRecognizer? GetOrCreateEnhancedRecognizer()
    {
        if (IsOcrModelDisabled(OcrModelCatalog.EnhancedLanguageTag))
        {
            return null;
        }

        if (_enhancedRecognizer is not null)
        {
            return _enhancedRecognizer;
        }

        // In medium mode the main engine's own recognizer is reused instead of loading the medium
        // model a second time.
        if (EngineName == MediumEngineName && TryGetSharedEngineRecognizer(out var sharedRecognizer))
        {
            _enhancedRecognizer = sharedRecognizer;
            _enhancedRecognizerShared = true;
            return sharedRecognizer;
        }

        // Not downloaded yet: a background download is queued and the block keeps its primary
        // reading this time.
        if (!_downloader.IsLanguageModelReady(OcrModelCatalog.EnhancedLanguageTag))
        {
            _downloader.EnsureInBackground(OcrModelCatalog.EnhancedLanguageTag);
            return null;
        }

        var directory = _downloader.GetLanguageModelDirectory(OcrModelCatalog.EnhancedLanguageTag);
        var modelPath = Path.Combine(directory, "PP-OCRv6_rec_medium.onnx");
        var keysPath = Path.Combine(directory, "ppocrv6_dict.txt");
        var recognizer = new TextRecognizer();
        try
        {
            using var sessionOptions = CreateSessionOptions();
            recognizer.InitModel(modelPath, keysPath, sessionOptions);
            _enhancedRecognizer = recognizer;
            _enhancedRecognizerShared = false;
            return recognizer;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            recognizer.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Reads RapidOcr's private _textRecognizer field by reflection; a missing engine, a missing
    /// field, a non-recognizer value or any exception returns false so the caller loads a dedicated
    /// instance.
    /// </summary>
    private bool TryGetSharedEngineRecognizer(out TextRecognizer? recognizer)
    {
        recognizer = null;
        try
        {
            var engine = _engine;
            if (engine is null)
            {
                return false;
            }
            var field = typeof(RapidOcr).GetField("_textRecognizer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (field?.GetValue(engine) is TextRecognizer shared)
            {
                recognizer = shared;
                return true;
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Fall back to a dedicated recognizer instance.
        }
        return false;
    }

    /// <summary>
    /// Loads and caches one per-block recognizer per script tag, using the file names from the
    /// catalog definition; missing files queue a download and return null, and failed
    /// initialization returns null without caching.
    /// </summary>
    private TextRecognizer? GetOrCreateScriptRecognizer(string languageTag)
    {
        if (IsOcrModelDisabled(languageTag))
        {
            return null;
        }

        if (_scriptRecognizers.TryGetValue(languageTag, out var recognizer))
        {
            return recognizer;
        }

        if (!_downloader.HasDefinition(languageTag))
        {
            return null;
        }

        var definition = _downloader.GetDefinition(languageTag);
        var directory = _downloader.GetLanguageModelDirectory(languageTag);
        var modelPath = Path.Combine(directory, definition.RecognizerFileName);
        var keysPath = Path.Combine(directory, definition.DictionaryFileName);
        if (!File.Exists(modelPath) || !File.Exists(keysPath))
        {
            _downloader.EnsureInBackground(languageTag);
            return null;
        }

        var scriptRecognizer = new TextRecognizer();
        try
        {
            using var opts = CreateSessionOptions();
            scriptRecognizer.InitModel(modelPath, keysPath, opts);
            _scriptRecognizers[languageTag] = scriptRecognizer;
            return scriptRecognizer;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            scriptRecognizer.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Like the recognizer cache, but builds a full engine that pairs the bundled Small detector
    /// and classifier with the script's recognizer, for whole-image passes.
    /// </summary>
    private RapidOcr? GetOrCreateScriptEngine(string languageTag)
    {
        if (IsOcrModelDisabled(languageTag))
        {
            return null;
        }

        if (_scriptEngines.TryGetValue(languageTag, out var engine))
        {
            return engine;
        }

        if (!_downloader.HasDefinition(languageTag))
        {
            return null;
        }

        var definition = _downloader.GetDefinition(languageTag);
        var directory = _downloader.GetLanguageModelDirectory(languageTag);
        var recognizerPath = Path.Combine(directory, definition.RecognizerFileName);
        var keysPath = Path.Combine(directory, definition.DictionaryFileName);
        if (!File.Exists(recognizerPath) || !File.Exists(keysPath))
        {
            _downloader.EnsureInBackground(languageTag);
            return null;
        }

        var modelSet = CreateBaseModelSet(recognizerPath, keysPath);
        var scriptEngine = new RapidOcr();
        try
        {
            using var opts = CreateSessionOptions();
            scriptEngine.InitModels(modelSet, opts);
            _scriptEngines[languageTag] = scriptEngine;
            return scriptEngine;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            scriptEngine.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Every engine built here shares the bundled v6 Small detector and v5 text-line orientation
    /// classifier; only the recognizer and dictionary vary.
    /// </summary>
    private static RapidOcrModelSet CreateBaseModelSet(string recognizerPath, string dictionaryPath)
    {
        var modelsDirectory = Path.Combine(AppContext.BaseDirectory, "models");
        return RapidOcrModelSet.PPOCRv6Small with
        {
            DetModelPath = Path.Combine(modelsDirectory, "v6", "PP-OCRv6_det_small.onnx"),
            ClsModelPath = Path.Combine(modelsDirectory, "v5", "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
            RecModelPath = recognizerPath,
            KeysPath = dictionaryPath
        };
    }

    /// <summary>
    /// Each model gets fresh session options, which the callers dispose after InitModels.
    /// </summary>
    private Microsoft.ML.OnnxRuntime.SessionOptions CreateSessionOptions()
    {
        var options = RapidOcr.GetDefaultSessionOptions(_inferenceThreadCount);
        options.EnableCpuMemArena = _enableCpuMemoryArena;
        return options;
    }

    private bool IsKoreanModelAvailable()
    {
        return _downloader.IsLanguageModelReady(OcrModelCatalog.KoreanLanguageTag) || HasLegacyKoreanModelFiles();
    }

    /// <summary>
    /// Korean files shipped in the bundled v5 folder, checked without the downloader.
    /// </summary>
    private static bool HasLegacyKoreanModelFiles()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        return File.Exists(Path.Combine(directory, "korean_PP-OCRv5_rec_mobile.onnx"))
            && File.Exists(Path.Combine(directory, "ppocrv5_korean_dict.txt"));
    }

    /// <summary>
    /// Eligible blocks: not in turbo mode, at least one of the two switches on, no Hangul, and
    /// either empty text or at least one letter, digit, Han or kana character. Blocks of
    /// punctuation alone keep their primary reading.
    /// </summary>
    private static bool ShouldAttemptEnhancedRecognition(TextBlock block)
    {
        if (TurboModeEnabled)
        {
            return false; // Turbo uses Tiny exclusively; Enhanced (Medium) is not loaded
        }

        if (!HandwritingPreprocessingEnabled && !EnhancedRecognitionEnabled)
        {
            return false;
        }
        var text = block.Text?.Trim() ?? string.Empty;

        // Skip Hangul — Korean is handled by the Korean recognizer.
        if (text.Any(IsHangulCharacter))
        {
            return false;
        }

        if (text.Length == 0)
        {
            return true;
        }

        return text.Any(character => char.IsLetterOrDigit(character) || IsHanCharacter(character) || IsKanaCharacter(character));
    }

    /// <summary>
    /// NaN and infinite scores are ignored; true when any finite score is below the threshold.
    /// </summary>
    private static bool HasAnyWeakCharacter(IReadOnlyList<float>? scores, float threshold)
    {
        return scores is not null && scores.Any(score => float.IsFinite(score) && score < threshold);
    }

    /// <summary>
    /// Reads a crop once after upscaling short crops; for crops taller than 240 pixels it also
    /// reads overlapping bands and keeps the band result when its text is longer. The upscaled copy
    /// is disposed here, but the crop stays owned by the caller.
    /// </summary>
    private static EnhancedLine? RecognizeCropLine(TextRecognizer recognizer, SKBitmap crop)
    {
        var upscaled = UpscaleRecognizerCrop(crop);
        try
        {
            var full = CreateEnhancedLine(recognizer.GetTextLine(upscaled));
            // Tall crops are squeezed into the recognizer's fixed height, so also
            // scan fixed-height bands and keep the longest band result.
            if (crop.Height > MaxSingleRecognitionHeight)
            {
                var scanned = RecognizeWithBandScanning(recognizer, crop);
                if (scanned is not null && (full is null || scanned.Text.Length > full.Text.Length))
                {
                    full = scanned;
                }
            }
            return full;
        }
        finally
        {
            if (!ReferenceEquals(upscaled, crop))
            {
                upscaled.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads the block crop with the enhanced recognizer. With handwriting preprocessing on and a
    /// crop no taller than 240 pixels, it also tries a contrast-stretched, sharpened copy and then
    /// an Otsu-binarized copy. Each one replaces the current best only when
    /// ShouldUsePreprocessedLine prefers it, so the binarized reading competes with whichever
    /// reading won before it.
    /// </summary>
    private static EnhancedLine? TryRecognizeEnhancedLine(SKBitmap source, TextBlock block, TextRecognizer recognizer)
    {
        using var crop = CreateRecognizerCrop(source, block);
        if (crop is null)
        {
            return null;
        }

        SKBitmap? preprocessed = null;
        SKBitmap? binarized = null;
        try
        {
            var bestLine = RecognizeCropLine(recognizer, crop);
            if (!HandwritingPreprocessingEnabled || crop.Height > MaxSingleRecognitionHeight)
            {
                return bestLine;
            }

            preprocessed = CreatePreprocessedCrop(crop);
            if (preprocessed is not null)
            {
                var preprocessedLine = CreateEnhancedLine(recognizer.GetTextLine(preprocessed));
                if (ShouldUsePreprocessedLine(bestLine, preprocessedLine))
                {
                    bestLine = preprocessedLine;
                }
                // Disposed early and set to null so the finally block does not dispose it a second
                // time.
                preprocessed.Dispose();
                preprocessed = null;
            }

            // Try binarized crop
            binarized = CreateBinarizedCrop(crop);
            if (binarized is not null)
            {
                var binarizedLine = CreateEnhancedLine(recognizer.GetTextLine(binarized));
                if (ShouldUsePreprocessedLine(bestLine, binarizedLine))
                {
                    bestLine = binarizedLine;
                }
            }

            return bestLine;
        }
        finally
        {
            if (preprocessed is not null && !ReferenceEquals(preprocessed, crop))
            {
                preprocessed.Dispose();
            }
            if (binarized is not null && !ReferenceEquals(binarized, crop))
            {
                binarized.Dispose();
            }
        }
    }

    /// <summary>
    /// Joins the characters and trims them; a blank result becomes null, so callers treat it as no
    /// reading.
    /// </summary>
    private static EnhancedLine? CreateEnhancedLine(TextLine line)
    {
        var text = line.Chars is null ? string.Empty : string.Concat(line.Chars).Trim();
        return string.IsNullOrWhiteSpace(text)
            ? null
            : new EnhancedLine(text, line.CharScores);
    }

    /// <summary>
    /// Crops over 240 pixels tall are also scanned in 200-pixel bands moved down 100 pixels at a
    /// time, so each band overlaps the next by half.
    /// </summary>
    private const int MaxSingleRecognitionHeight = 240;
    private const int BandScanHeight = 200;
    private const int BandScanStep = 100;

    /// <summary>
    /// A 450-pixel crop gives bands 0-200, 100-300, 200-400 and 300-450, then stops because 450
    /// reaches the bottom. A trailing band under 40 pixels is skipped. A failing band is ignored;
    /// the longest band text wins, and earlier bands win ties.
    /// </summary>
    private static EnhancedLine? RecognizeWithBandScanning(TextRecognizer recognizer, SKBitmap crop)
    {
        EnhancedLine? best = null;
        for (var top = 0; top < crop.Height; top += BandScanStep)
        {
            var bottom = Math.Min(crop.Height, top + BandScanHeight);
            if (bottom - top < 40)
            {
                break;
            }

            using var band = new SKBitmap(new SKImageInfo(crop.Width, bottom - top, SKColorType.Bgra8888, SKAlphaType.Premul));
            if (!crop.ExtractSubset(band, new SKRectI(0, top, crop.Width, bottom)))
            {
                break;
            }

            EnhancedLine? bandLine = null;
            try
            {
                bandLine = CreateEnhancedLine(recognizer.GetTextLine(band));
            }
            catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
            {
                bandLine = null;
            }

            if (bandLine is not null && (best is null || bandLine.Text.Length > best.Text.Length))
            {
                best = bandLine;
            }

            if (bottom >= crop.Height)
            {
                break;
            }
        }

        return best;
    }

    /// <summary>
    /// Crops under 64 pixels tall are scaled toward 64 pixels, at most 3x, unless the result would
    /// exceed 2,000,000 pixels; a crop 20 high and 300 wide becomes 900x60. The same instance comes
    /// back when nothing is scaled, so callers compare references before disposing.
    /// </summary>
    private static SKBitmap UpscaleRecognizerCrop(SKBitmap crop)
    {
        if (crop.Height <= 0 || crop.Height >= 64 || crop.Width <= 0)
        {
            return crop;
        }

        var scale = Math.Min(3f, 64f / crop.Height);
        var width = Math.Max(1, (int)Math.Round(crop.Width * scale));
        var height = Math.Max(1, (int)Math.Round(crop.Height * scale));
        if ((long)width * height > 2_000_000)
        {
            return crop;
        }

        var upscaled = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        try
        {
            using var canvas = new SKCanvas(upscaled);
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(
                crop,
                new SKRect(0, 0, width, height));
            return upscaled;
        }
        catch
        {
            upscaled.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Grayscale, then a contrast stretch from the 1st to the 99th percentile, then a sharpen pass,
    /// then upscaling; returns a new bitmap the caller owns, or null for crops under 8 pixels on a
    /// side.
    /// </summary>
    private static SKBitmap? CreatePreprocessedCrop(SKBitmap crop)
    {
        if (crop.Width < 8 || crop.Height < 8)
        {
            return null;
        }

        SKBitmap grayscale;
        using (var converted = new SKBitmap(new SKImageInfo(crop.Width, crop.Height, SKColorType.Bgra8888, SKAlphaType.Premul)))
        {
            using (var canvas = new SKCanvas(converted))
            using (var paint = new SKPaint { ColorFilter = SKColorFilter.CreateColorMatrix(LuminanceColorMatrix) })
            {
                canvas.DrawBitmap(crop, 0, 0, paint);
            }

            var lut = BuildContrastStretchTable(converted);
            using (var stretched = new SKBitmap(new SKImageInfo(crop.Width, crop.Height, SKColorType.Bgra8888, SKAlphaType.Premul)))
            {
                using (var canvas = new SKCanvas(stretched))
                using (var paint = new SKPaint { ColorFilter = SKColorFilter.CreateTable(lut) })
                {
                    canvas.DrawBitmap(converted, 0, 0, paint);
                }

                grayscale = new SKBitmap(new SKImageInfo(crop.Width, crop.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                using var sharpenCanvas = new SKCanvas(grayscale);
                using var sharpenPaint = new SKPaint
                {
                    ImageFilter = SKImageFilter.CreateMatrixConvolution(
                        new SKSizeI(3, 3),
                        SharpenKernel,
                        1,
                        0,
                        new SKPointI(1, 1),
                        SKShaderTileMode.Clamp,
                        false)
                };
                sharpenCanvas.DrawBitmap(stretched, 0, 0, sharpenPaint);
            }
        }

        // When no upscale happened, grayscale is copied into a fresh bitmap because this using
        // block disposes grayscale itself.
        using (grayscale)
        {
            var upscaled = UpscaleRecognizerCrop(grayscale);
            if (!ReferenceEquals(upscaled, grayscale))
            {
                return upscaled;
            }

            var detached = new SKBitmap(grayscale.Info);
            using var canvas = new SKCanvas(detached);
            canvas.DrawBitmap(grayscale, 0, 0);
            return detached;
        }
    }

    /// <summary>
    /// Builds a 256-entry table that maps the 1st percentile to 0 and the 99th to 255, linear in
    /// between. Only the first byte of each pixel is read, since the grayscale matrix made the
    /// color channels equal. A spread under 24 returns the identity table. With low 40 and high
    /// 200, 120 maps to 80*255/160 = 127.
    /// </summary>
    private static byte[] BuildContrastStretchTable(SKBitmap grayscale)
    {
        var histogram = new int[256];
        var rowBytes = grayscale.RowBytes;
        var total = checked(grayscale.Width * grayscale.Height);
        var pixels = new byte[total * 4];
        System.Runtime.InteropServices.Marshal.Copy(grayscale.GetPixels(), pixels, 0, pixels.Length);
        for (var y = 0; y < grayscale.Height; y++)
        {
            var row = y * rowBytes;
            for (var x = 0; x < grayscale.Width; x++)
            {
                histogram[pixels[row + x * 4]]++;
            }
        }

        var low = FindPercentile(histogram, total, 0.01);
        var high = FindPercentile(histogram, total, 0.99);
        if (high <= low || high - low < 24)
        {
            return CreateIdentityTable();
        }

        var table = new byte[256];
        for (var value = 0; value < 256; value++)
        {
            table[value] = value <= low ? (byte)0 : value >= high ? (byte)255 : (byte)((value - low) * 255 / (high - low));
        }
        return table;
    }

    /// <summary>
    /// Smallest value whose running count reaches ceil(total * percentile); for 1000 pixels at 0.01
    /// the target is 10. 255 is the result if the counts never reach the target.
    /// </summary>
    private static int FindPercentile(int[] histogram, int total, double percentile)
    {
        var target = (int)Math.Ceiling(total * percentile);
        var count = 0;
        for (var value = 0; value < histogram.Length; value++)
        {
            count += histogram[value];
            if (count >= target)
            {
                return value;
            }
        }
        return 255;
    }

    private static byte[] CreateIdentityTable()
    {
        var table = new byte[256];
        for (var value = 0; value < 256; value++)
        {
            table[value] = (byte)value;
        }

        return table;
    }

    /// <summary>
    /// Grayscale, an Otsu threshold to pure black and white, then upscaling; the same ownership and
    /// size rules as CreatePreprocessedCrop apply.
    /// </summary>
    private static SKBitmap? CreateBinarizedCrop(SKBitmap crop)
    {
        if (crop.Width < 8 || crop.Height < 8)
        {
            return null;
        }

        using var grayscale = new SKBitmap(new SKImageInfo(
            crop.Width,
            crop.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Premul));
        using (var canvas = new SKCanvas(grayscale))
        using (var paint = new SKPaint { ColorFilter = SKColorFilter.CreateColorMatrix(LuminanceColorMatrix) })
        {
            canvas.DrawBitmap(crop, 0, 0, paint);
        }

        var table = BuildOtsuTable(grayscale);

        using var binarized = new SKBitmap(new SKImageInfo(
            crop.Width,
            crop.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Premul));
        using (var canvas = new SKCanvas(binarized))
        using (var paint = new SKPaint { ColorFilter = SKColorFilter.CreateTable(table) })
        {
            canvas.DrawBitmap(grayscale, 0, 0, paint);
        }

        var upscaled = UpscaleRecognizerCrop(binarized);
        if (!ReferenceEquals(upscaled, binarized))
        {
            return upscaled;
        }

        // Copied into a fresh bitmap because the using declaration disposes binarized when the
        // method returns.
        var detached = new SKBitmap(binarized.Info);
        using var detachCanvas = new SKCanvas(detached);
        detachCanvas.DrawBitmap(binarized, 0, 0);
        return detached;
    }

    /// <summary>
    /// Histogram built as in BuildContrastStretchTable; values below the Otsu threshold map to 0
    /// and the rest to 255.
    /// </summary>
    private static byte[] BuildOtsuTable(SKBitmap grayscale)
    {
        var histogram = new int[256];
        var rowBytes = grayscale.RowBytes;
        var total = checked(grayscale.Width * grayscale.Height);
        var pixels = new byte[total * 4];
        System.Runtime.InteropServices.Marshal.Copy(grayscale.GetPixels(), pixels, 0, pixels.Length);
        for (var y = 0; y < grayscale.Height; y++)
        {
            var row = y * rowBytes;
            for (var x = 0; x < grayscale.Width; x++)
            {
                histogram[pixels[row + x * 4]]++;
            }
        }

        var threshold = ComputeOtsuThreshold(histogram, total);
        var table = new byte[256];
        for (var value = 0; value < 256; value++)
        {
            table[value] = value < threshold ? (byte)0 : (byte)255;
        }
        return table;
    }

    /// <summary>
    /// For each candidate t, pixels at or below t form the background class, and the t with the
    /// largest wB*wF*(mB-mF)^2 wins. Empty leading bins are skipped, and the loop stops once no
    /// foreground remains. 127 stands when no split exists, as for a single-colour crop.
    /// BuildOtsuTable blackens only values below t, so pixels equal to t turn white.
    /// </summary>
    private static int ComputeOtsuThreshold(int[] histogram, int total)
    {
        double sum = 0;
        for (var t = 0; t < 256; t++)
        {
            sum += (double)t * histogram[t];
        }

        double sumB = 0;
        var wB = 0;
        double maxVariance = -1;
        var threshold = 127;
        for (var t = 0; t < 256; t++)
        {
            wB += histogram[t];
            if (wB == 0)
            {
                continue;
            }
            var wF = total - wB;
            if (wF == 0)
            {
                break;
            }
            sumB += (double)t * histogram[t];
            var mB = sumB / wB;
            var mF = (sum - sumB) / wF;
            var variance = (double)wB * wF * (mB - mF) * (mB - mF);
            if (variance > maxVariance)
            {
                maxVariance = variance;
                threshold = t;
            }
        }

        return threshold;
    }

    /// <summary>
    /// A preprocessed reading needs an average of at least 0.60 and letters and digits that differ
    /// from the raw reading; a raw reading with no scores then loses outright. With an English
    /// lookup, lowercase Latin in the raw text and enough Latin tokens kept, fewer unknown words
    /// decides either way. Otherwise the higher average wins.
    /// </summary>
    private static bool ShouldUsePreprocessedLine(EnhancedLine? rawLine, EnhancedLine? preprocessedLine)
    {
        if (rawLine is null || preprocessedLine is null || string.IsNullOrWhiteSpace(preprocessedLine.Text))
        {
            return false;
        }

        var rawConfidence = AverageScores(rawLine.Scores);
        var preprocessedConfidence = AverageScores(preprocessedLine.Scores);
        if (preprocessedConfidence is null or < 0.60f)
        {
            return false;
        }
        if (rawConfidence is null)
        {
            return true;
        }

        var rawNormalized = NormalizeForOcrComparison(rawLine.Text);
        var preprocessedNormalized = NormalizeForOcrComparison(preprocessedLine.Text);
        if (string.Equals(rawNormalized, preprocessedNormalized, StringComparison.Ordinal))
        {
            return false;
        }

        // If raw produced Latin letters, check against the English dictionary to see
        // whether the pre-processed version introduced garbling.
        if (EnglishWordLookup is not null && ContainsLowercaseLatinLetter(rawLine.Text))
        {
            var rawLatinTokens = CountLatinTokens(rawLine.Text);
            // 5 raw tokens require at least 3 in the preprocessed text; 1 raw token requires 1.
            if (CountLatinTokens(preprocessedLine.Text) >= Math.Max(1, (int)(rawLatinTokens * 0.6)))
            {
                var rawUnknownEn = CountUnknownEnglishTokens(rawLine.Text);
                var preUnknownEn = CountUnknownEnglishTokens(preprocessedLine.Text);
                if (preUnknownEn < rawUnknownEn)
                {
                    return true;
                }
                if (preUnknownEn > rawUnknownEn)
                {
                    return false;
                }
            }
        }

        return preprocessedConfidence > rawConfidence;
    }

    private static bool ContainsLowercaseLatinLetter(string text)
    {
        return text.Any(character => character is >= 'a' and <= 'z');
    }

    /// <summary>
    /// Count Latin-letter sequences (&gt;= 3 chars, all lowercase) that are not
    /// valid English words.
    /// </summary>
    private static int CountUnknownEnglishTokens(string text)
    {
        var unknown = 0;
        var index = 0;
        while (index < text.Length)
        {
            if (!IsLatinLetter(text[index]))
            {
                index++;
                continue;
            }
            var start = index;
            while (index < text.Length && IsLatinLetter(text[index]))
            {
                index++;
            }
            var token = text[start..index];
            // The index has already moved past the short token, so skipping it still lets the loop
            // advance.
            if (token.Length < 3)
            {
                continue;
            }
            // Only all-lowercase tokens are checked against the dictionary.
            var allLowercase = token.All(c => c is >= 'a' and <= 'z');
            // Both callers check EnglishWordLookup for null before counting.
            if (allLowercase && !EnglishWordLookup!(token))
            {
                unknown++;
            }
        }
        return unknown;
    }

    /// <summary>
    /// Counts runs of two or more ASCII letters; single letters are not tokens, so "a cat is" gives
    /// 2.
    /// </summary>
    private static int CountLatinTokens(string text)
    {
        var tokens = 0;
        var index = 0;
        while (index < text.Length)
        {
            if (!IsLatinLetter(text[index]))
            {
                index++;
                continue;
            }
            var start = index;
            while (index < text.Length && IsLatinLetter(text[index]))
            {
                index++;
            }
            if (index - start >= 2)
            {
                tokens++;
            }
        }
        return tokens;
    }

    private static bool IsLatinLetter(char character) =>
        character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>
    /// Rules for a medium reading of one block, in order: non-blank, average at least 0.55, some
    /// letters or digits, different from the primary text after normalization, and Han and kana
    /// presence kept. Without primary scores it needs 0.70. Han text needs 0.90 and at least the
    /// primary score. With a dictionary, fewer unknown words wins within 0.08 of the primary score.
    /// Otherwise the 0.05 and 0.04 margins decide, with a tie-break for a weak primary.
    /// </summary>
    private static bool ShouldUseEnhancedLine(
        string primaryText,
        IReadOnlyList<float>? primaryScores,
        EnhancedLine? enhancedLine)
    {
        if (string.IsNullOrWhiteSpace(enhancedLine?.Text))
        {
            return false;
        }

        var enhancedConfidence = AverageScores(enhancedLine.Scores);
        if (enhancedConfidence is null or < 0.55f)
        {
            return false;
        }

        // Reject results without letters or digits, and results equal to the primary text.
        var normalizedEnhanced = NormalizeForOcrComparison(enhancedLine.Text);
        if (normalizedEnhanced.Length == 0)
        {
            return false;
        }

        var normalizedPrimary = NormalizeForOcrComparison(primaryText);
        if (normalizedPrimary == normalizedEnhanced)
        {
            return false;
        }

        // Keep Han glyphs: reject an enhanced line that drops them.
        var primaryHasHan = primaryText.Any(IsHanCharacter);
        if (primaryHasHan)
        {
            var enhancedHasHan = enhancedLine.Text.Any(IsHanCharacter);
            if (!enhancedHasHan)
            {
                return false;
            }
        }

        var primaryHasKana = primaryText.Any(IsKanaCharacter);
        if (primaryHasKana)
        {
            var enhancedHasKana = enhancedLine.Text.Any(IsKanaCharacter);
            var enhancedHasHan = enhancedLine.Text.Any(IsHanCharacter);
            if (!enhancedHasKana && !enhancedHasHan)
            {
                return false;
            }
        }

        var primaryConfidence = AverageScores(primaryScores);
        if (primaryConfidence is null)
        {
            return enhancedConfidence >= 0.70f;
        }

        // Han text: require a high confidence that is not below the primary one.
        if (primaryText.Any(IsHanCharacter))
        {
            return enhancedConfidence >= 0.90f && enhancedConfidence >= primaryConfidence;
        }

        // Latin text: prefer the line with fewer unknown English words.
        if (EnglishWordLookup is not null && ContainsLowercaseLatinLetter(enhancedLine.Text))
        {
            var primaryLatinTokens = CountLatinTokens(primaryText);
            var enhancedLatinTokens = CountLatinTokens(enhancedLine.Text);
            // Latin tokens must not shrink below 60% of the primary's, at least 1, before unknown
            // words are compared.
            if (enhancedLatinTokens >= Math.Max(1, (int)(primaryLatinTokens * 0.6)))
            {
                var primaryUnknown = CountUnknownEnglishTokens(primaryText);
                var enhancedUnknown = CountUnknownEnglishTokens(enhancedLine.Text);
                if (enhancedUnknown < primaryUnknown && enhancedConfidence >= primaryConfidence.Value - 0.08f)
                {
                    return true;
                }
                if (enhancedUnknown > primaryUnknown)
                {
                    return false;
                }
            }
        }
        // With primary at 0.80, enhanced 0.74 is rejected (0.79 < 0.80), 0.85 is accepted, and
        // 0.78 reaches the last rule, which fails because 0.80 is not below 0.6.
        if (enhancedConfidence + 0.05f < primaryConfidence.Value)
        {
            return false;
        }

        if (enhancedConfidence >= primaryConfidence.Value + 0.04f)
        {
            return true;
        }

        // When the primary engine was itself unsure, accept an enhanced line that is at least as confident.
        return primaryConfidence.Value < 0.6f && enhancedConfidence >= primaryConfidence.Value;
    }

    /// <summary>
    /// Keeps letters and digits only, upper-cased invariantly, so readings that differ only in
    /// spaces, punctuation or case compare equal.
    /// </summary>
    private static string NormalizeForOcrComparison(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>
    /// Fast path: a 32bpp premultiplied bitmap whose stride equals width*4 is wrapped without
    /// copying; SetPixels points the Skia bitmap at the locked memory, so the handle keeps the
    /// source locked until it is disposed. Other formats are redrawn into a 32bpp PArgb bitmap,
    /// while 32bpp ARGB is used directly as unpremultiplied. Rows are then copied one at a time
    /// using each side's stride. Other failures become a non-permanent OcrUnavailableException.
    /// </summary>
    private static SkiaBitmapHandle ConvertToSkiaBitmap(Bitmap source)
    {
        if (source.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppPArgb)
        {
            var locked = source.LockBits(
                new Rectangle(0, 0, source.Width, source.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                source.PixelFormat);
            try
            {
                if (locked.Stride == source.Width * 4)
                {
                    var bitmap = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                    bitmap.SetPixels(locked.Scan0);
                    return new SkiaBitmapHandle { Bitmap = bitmap, Source = source, LockedData = locked };
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Fall through to the row-by-row copy path.
            }

            // Reached when the rows had padding or the wrap failed; the lock is released before
            // the copy path locks the bitmap again.
            source.UnlockBits(locked);
        }

        Bitmap? converted = null;
        var usesSource = source.PixelFormat is System.Drawing.Imaging.PixelFormat.Format32bppArgb or System.Drawing.Imaging.PixelFormat.Format32bppPArgb;
        var normalized = usesSource ? source : null;
        var alphaType = source.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb ? SKAlphaType.Unpremul : SKAlphaType.Premul;
        try
        {
            if (!usesSource)
            {
                converted = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var graphics = Graphics.FromImage(converted))
                {
                    graphics.DrawImageUnscaled(source, 0, 0);
                }

                normalized = converted;
                alphaType = SKAlphaType.Premul;
            }

            var info = new SKImageInfo(normalized!.Width, normalized.Height, SKColorType.Bgra8888, alphaType);
            var skBitmap = new SKBitmap(info);
            System.Drawing.Imaging.BitmapData? bitmapData = null;
            try
            {
                bitmapData = normalized.LockBits(
                    new Rectangle(0, 0, normalized.Width, normalized.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    normalized.PixelFormat);

                var bytesPerPixel = 4;
                var rowBytes = normalized.Width * bytesPerPixel;
                var skRowBytes = skBitmap.RowBytes;
                for (var y = 0; y < normalized.Height; y++)
                {
                    var srcRow = bitmapData.Scan0 + y * bitmapData.Stride;
                    // Copies width*4 bytes per row, leaving any row padding on either side out of
                    // the copy.
                    CopyMemory(skBitmap.GetPixels() + y * skRowBytes, srcRow, (nuint)rowBytes);
                }

                return new SkiaBitmapHandle { Bitmap = skBitmap };
            }
            catch
            {
                skBitmap.Dispose();
                throw;
            }
            finally
            {
                if (bitmapData is not null)
                {
                    normalized.UnlockBits(bitmapData);
                }
            }
        }
        catch (Exception error) when (error is not OcrUnavailableException)
        {
            throw new OcrUnavailableException("PaddleOCR could not read the selected image.", error, isPermanent: false);
        }
        finally
        {
            // Disposes the temporary converted bitmap only; the caller's source is never disposed
            // here.
            converted?.Dispose();
        }
    }

    /// <summary>
    /// Owns the Skia bitmap and, on the fast path, the lock on the source Bitmap; disposal frees
    /// the Skia bitmap before unlocking the source.
    /// </summary>
    private sealed class SkiaBitmapHandle : IDisposable
    {
        public required SKBitmap Bitmap { get; init; }
        public Bitmap? Source { get; init; }
        public System.Drawing.Imaging.BitmapData? LockedData { get; init; }

        public void Dispose()
        {
            Bitmap.Dispose();
            if (Source is not null && LockedData is not null)
            {
                Source.UnlockBits(LockedData);
            }
        }
    }

    /// <summary>
    /// Average of every finite character score across the blocks; null when there are no blocks or
    /// no finite scores.
    /// </summary>
    private static float? CalculateConfidence(IReadOnlyList<TextBlock> blocks)
    {
        if (blocks is null || blocks.Count == 0)
        {
            return null;
        }

        var scores = blocks
            .SelectMany(block => block.CharScores ?? [])
            .Where(score => float.IsFinite(score))
            .ToArray();
        return AverageScores(scores);
    }

    /// <summary>
    /// Non-finite scores are dropped; the result is null for null, empty or all-non-finite input.
    /// </summary>
    private static float? AverageScores(IReadOnlyList<float>? scores)
    {
        if (scores is null || scores.Count == 0)
        {
            return null;
        }

        var finiteScores = scores.Where(float.IsFinite).ToArray();
        return finiteScores.Length == 0 ? null : finiteScores.Average();
    }

    private static string FormatScore(float? score) => score?.ToString("0.00") ?? "<null>";

    /// <summary>
    /// Turns the image about its centre by translating to the far corner and rotating 180 degrees;
    /// the size stays the same.
    /// </summary>
    private static SKBitmap Rotate180(SKBitmap source)
    {
        var rotated = new SKBitmap(source.Info);
        using var canvas = new SKCanvas(rotated);
        using var image = SKImage.FromBitmap(source);
        canvas.Save();
        canvas.Translate(rotated.Width, rotated.Height);
        canvas.RotateDegrees(180);
        canvas.DrawImage(image, 0, 0);
        canvas.Restore();
        return rotated;
    }

    /// <summary>
    /// Width and height are swapped, then the canvas is moved down by the new height and turned -90
    /// degrees, so the source's top-right corner lands at the origin and text running top to bottom
    /// ends up reading left to right.
    /// </summary>
    private static SKBitmap RotateCounterClockwise90(SKBitmap source)
    {
        var info = source.Info;
        (info.Width, info.Height) = (info.Height, info.Width);
        var rotated = new SKBitmap(info);
        using var canvas = new SKCanvas(rotated);
        using var image = SKImage.FromBitmap(source);
        canvas.Save();
        canvas.Translate(0, rotated.Height);
        canvas.RotateDegrees(-90);
        canvas.DrawImage(image, 0, 0);
        canvas.Restore();
        return rotated;
    }

    /// <summary>
    /// The first match wins in this order, so mixed text reports the earliest script checked: any
    /// Hangul gives ko, kana beats Han for ja, and Han alone gives zh-Hans. ASCII letters alone
    /// give en, and no match gives und.
    /// </summary>
    private static string DetectLanguageTag(string text)
    {
        if (text.Any(IsHangulCharacter))
        {
            return "ko";
        }
        if (text.Any(IsKanaCharacter))
        {
            return "ja";
        }
        if (text.Any(IsHanCharacter))
        {
            return "zh-Hans";
        }
        if (text.Any(IsCyrillicCharacter))
        {
            return "ru";
        }
        if (text.Any(IsArabicCharacter))
        {
            return "ar";
        }
        if (text.Any(IsDevanagariCharacter))
        {
            return "hi";
        }
        if (text.Any(IsThaiCharacter))
        {
            return "th";
        }
        if (text.Any(IsTamilCharacter))
        {
            return "ta";
        }
        if (text.Any(IsTeluguCharacter))
        {
            return "te";
        }
        if (text.Any(IsGreekCharacter))
        {
            return "el";
        }
        return text.Any(IsLatinCharacter) ? "en" : "und";
    }

    /// <summary>
    /// Unicode block ranges used by the script tests.
    /// </summary>
    private static bool IsCyrillicCharacter(char character) => character is >= 'Ѐ' and <= 'ӿ';
    private static bool IsArabicCharacter(char character) => character is >= '؀' and <= 'ۿ';
    private static bool IsDevanagariCharacter(char character) => character is >= 'ऀ' and <= 'ॿ';
    private static bool IsThaiCharacter(char character) => character is >= '฀' and <= '๿';
    private static bool IsTamilCharacter(char character) => character is >= '஀' and <= '௿';
    private static bool IsTeluguCharacter(char character) => character is >= 'ఀ' and <= '౿';
    private static bool IsGreekCharacter(char character) => character is >= 'Ͱ' and <= 'Ͽ';
    /// <summary>
    /// Latin-1 Supplement through Latin Extended-B, plus Latin Extended Additional; plain ASCII
    /// letters are not included.
    /// </summary>
    private static bool IsAccentedLatinCharacter(char character) => character is >= 'À' and <= 'ɏ'
        or >= 'Ḁ' and <= 'ỿ';

    /// <summary>
    /// Reverses a line that is pure Arabic, with no ASCII letters and no digits; mixed lines stay
    /// as the recognizer returned them.
    /// </summary>
    private static string ToLogicalArabicOrder(string text)
    {
        return text.Any(IsArabicCharacter) && !text.Any(IsLatinLetter) && !text.Any(char.IsDigit)
            ? new string(text.Reverse().ToArray())
            : text;
    }

    /// <summary>
    /// Maps a script model tag to its character test; the Latin model counts only accented letters,
    /// and unknown tags count nothing.
    /// </summary>
    private static bool IsScriptCharacter(string languageTag, char character)
    {
        return languageTag switch
        {
            "cyrillic" => IsCyrillicCharacter(character),
            "eslav" => IsCyrillicCharacter(character),
            "arabic" => IsArabicCharacter(character),
            "devanagari" => IsDevanagariCharacter(character),
            "th" => IsThaiCharacter(character),
            "el" => IsGreekCharacter(character),
            "ta" => IsTamilCharacter(character),
            "te" => IsTeluguCharacter(character),
            "latin" => IsAccentedLatinCharacter(character),
            _ => false
        };
    }

    /// <summary>
    /// CJK Extension A through the unified ideographs, plus the compatibility ideographs.
    /// </summary>
    private static bool IsHanCharacter(char character) =>
        character is >= '\u3400' and <= '鿿' or >= '\uF900' and <= '﫿';

    /// <summary>
    /// Hiragana and Katakana blocks.
    /// </summary>
    private static bool IsKanaCharacter(char character) => character is >= '\u3040' and <= 'ヿ';

    /// <summary>
    /// Hangul syllables only; Jamo do not count.
    /// </summary>
    private static bool IsHangulCharacter(char character) => character is >= '가' and <= '힯';
    private static bool IsLatinCharacter(char character) => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>
    /// Tries the candidate script recognizers in priority order and returns the first reading
    /// ShouldUseScriptLine accepts; a recognizer error on one script moves on to the next.
    /// </summary>
    private ScriptLineResult? TryRecognizeBlockWithScriptModels(SKBitmap source, TextBlock block, string primaryText, IReadOnlyList<string> readyScriptTags)
    {
        if (readyScriptTags.Count == 0)
        {
            return null;
        }

        var isSuspicious = IsSuspiciousBlock(block, primaryText);
        var candidates = GetCandidateScriptTags(primaryText, isSuspicious, readyScriptTags);

        foreach (var languageTag in candidates)
        {
            TextRecognizer? recognizer = GetOrCreateScriptRecognizer(languageTag);
            if (recognizer is null) continue;

            ScriptLine? line = null;
            try { line = TryRecognizeScriptLine(source, block, languageTag, recognizer); }
            catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException) { line = null; }

            if (line is not null && ShouldUseScriptLine(languageTag, primaryText, block.CharScores, line))
            {
                return new ScriptLineResult(languageTag, line.Text, line.Scores);
            }
        }

        return null;
    }

    /// <summary>
    /// Ready script models to try on one block, in ScriptModelPriorityOrder. When the primary text
    /// already holds characters of a script, only that script's models are tried; otherwise only a
    /// suspicious block tries every ready one, and a trusted reading tries none.
    /// </summary>
    private static IReadOnlyList<string> GetCandidateScriptTags(string primaryText, bool isSuspicious, IReadOnlyList<string> readyTags)
    {
        var ready = ScriptModelPriorityOrder
            .Where(languageTag => readyTags.Contains(languageTag, StringComparer.OrdinalIgnoreCase))
            .ToList();
        var matching = ready
            .Where(languageTag => primaryText.Any(character => IsScriptCharacter(languageTag, character)))
            .ToList();
        if (matching.Count > 0)
        {
            return matching;
        }

        return isSuspicious ? ready : [];
    }

    /// <summary>
    /// A block is suspicious when its text is empty, has no Han, kana, Hangul, ASCII Latin or Greek
    /// characters, averages below 0.82, has any character below 0.60, or its box score is below
    /// 0.7.
    /// </summary>
    private static bool IsSuspiciousBlock(TextBlock block, string text)
    {
        if (text.Length == 0) return true;
        if (!text.Any(character =>
            IsHanCharacter(character) || IsKanaCharacter(character) || IsHangulCharacter(character)
            || IsLatinCharacter(character) || IsGreekCharacter(character)))
        {
            return true;
        }
        var avg = AverageScores(block.CharScores);
        return avg is null or < 0.82f || HasAnyWeakCharacter(block.CharScores, 0.60f) || block.BoxScore < 0.7f;
    }

    /// <summary>
    /// Tries the plain crop, then a 180-degree turn when AngleIndex is 1, then a counterclockwise
    /// quarter turn when the crop is at least 1.5 times taller than wide; the first reading with a
    /// character of the script is kept.
    /// </summary>
    private static ScriptLine? TryRecognizeScriptLine(SKBitmap source, TextBlock block, string languageTag, TextRecognizer recognizer)
    {
        using var crop = CreateRawRecognizerCrop(source, block);
        if (crop is null)
        {
            return null;
        }

        var line = TryRecognizeScriptCrop(crop, languageTag, recognizer);
        if (line is not null)
        {
            return line;
        }

        if (block.AngleIndex == 1)
        {
            using var rotated = Rotate180(crop);
            line = TryRecognizeScriptCrop(rotated, languageTag, recognizer);
            if (line is not null)
            {
                return line;
            }
        }

        if (crop.Height >= crop.Width * 1.5)
        {
            using var rotated = RotateCounterClockwise90(crop);
            line = TryRecognizeScriptCrop(rotated, languageTag, recognizer);
            if (line is not null)
            {
                return line;
            }
        }

        return null;
    }

    private static ScriptLine? TryRecognizeScriptCrop(SKBitmap crop, string languageTag, TextRecognizer recognizer)
    {
        var line = recognizer.GetTextLine(crop);
        var text = line.Chars is null ? string.Empty : string.Concat(line.Chars).Trim();
        if (string.IsNullOrWhiteSpace(text) || !text.Any(character => IsScriptCharacter(languageTag, character)))
        {
            return null;
        }

        // Arabic readings are put into logical order when they are pure Arabic.
        if (languageTag == "arabic")
        {
            text = ToLogicalArabicOrder(text);
        }

        return new ScriptLine(text, line.CharScores);
    }

    /// <summary>
    /// Rules: at least one script character, an average of 0.55 or more, and 0.8 for a
    /// single-character reading. If the primary has none of this script but 3 or more Han, kana,
    /// Latin or Greek characters, the primary stays. If the primary has none of this script and
    /// fewer base characters, the script reading wins. Otherwise it must score at least as high as
    /// the primary, or the primary has no scores.
    /// </summary>
    private static bool ShouldUseScriptLine(string languageTag, string primaryText, IReadOnlyList<float>? primaryScores, ScriptLine scriptLine)
    {
        var scriptCount = scriptLine.Text.Count(character => IsScriptCharacter(languageTag, character));
        if (scriptCount == 0)
        {
            return false;
        }

        var scriptConfidence = AverageScores(scriptLine.Scores);
        if (scriptConfidence is null or < 0.55f)
        {
            return false;
        }
        if (scriptCount == 1 && scriptConfidence is < 0.8f)
        {
            return false;
        }

        var primaryScriptCount = primaryText.Count(character => IsScriptCharacter(languageTag, character));
        var primaryBaseScriptCount = primaryText.Count(character => IsHanCharacter(character) || IsKanaCharacter(character) || IsLatinCharacter(character) || IsGreekCharacter(character));
        if (primaryScriptCount == 0 && primaryBaseScriptCount >= 3)
        {
            return false;
        }

        var primaryConfidence = AverageScores(primaryScores);
        if (primaryScriptCount == 0)
        {
            return true;
        }
        return primaryConfidence is null || scriptConfidence >= primaryConfidence.Value;
    }

    /// <summary>
    /// Runs whole-image engines in full-pass order, or only the preferred one when given. Disabled,
    /// undefined, unready or failing engines are skipped. It returns the first whose merged text
    /// holds a character of its script, with the average of all its character scores as confidence
    /// and no per-character scores.
    /// </summary>
    private TextSelection? TryFullPassWithScriptEngines(SKBitmap source, CancellationToken cancellationToken, string? preferredLanguageTag = null)
    {
        foreach (var languageTag in ScriptFullPassPriorityOrder)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (preferredLanguageTag is not null
                && !languageTag.Equals(preferredLanguageTag, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (IsOcrModelDisabled(languageTag) || !_downloader.HasDefinition(languageTag))
            {
                continue;
            }

            if (!_downloader.IsLanguageModelReady(languageTag))
            {
                continue;
            }

            var scriptEngine = GetOrCreateScriptEngine(languageTag);
            if (scriptEngine is null)
            {
                continue;
            }

            RapidOcrNet.OcrResult result;
            try
            {
                result = scriptEngine.Detect(source, RecognitionOptions);
            }
            catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
            {
                continue;
            }

            var text = BuildLineMergedText(result.TextBlocks!);
            if (text.Length == 0 || !text.Any(character => IsScriptCharacter(languageTag, character)))
            {
                continue;
            }

            if (languageTag == "arabic")
            {
                // The Arabic reordering is applied line by line, so each line keeps its place in
                // the text.
                text = string.Join(Environment.NewLine, text.Split(Environment.NewLine).Select(ToLogicalArabicOrder));
            }

            return new TextSelection(text, CalculateConfidence(result.TextBlocks!), false, false, languageTag);
        }

        return null;
    }

    /// <summary>
    /// The name reflects which extra recognizer contributed, checked as script first, then
    /// enhanced, then Korean; enhanced on a medium engine gets a different suffix than on Small.
    /// Small plus Cyrillic gives "PaddleOCR PP-OCRv6 Small + Cyrillic PP-OCRv5".
    /// </summary>
    private static string BuildEngineName(TextSelection selected)
    {
        var baseName = EngineName;
        var scriptTag = selected.UsedScriptLanguageTag;
        if (scriptTag is not null)
        {
            return $"{baseName} + {GetScriptEngineDisplayName(scriptTag)} PP-OCRv5";
        }
        if (selected.UsedEnhancedRecognizer)
        {
            return $"{baseName} + {(baseName == MediumEngineName ? "预处理" : "PP-OCRv6 Medium")}";
        }

        return selected.UsedKoreanRecognizer ? $"{baseName} + Korean PP-OCRv5" : baseName;
    }

    private static string GetScriptEngineDisplayName(string languageTag)
    {
        return languageTag switch
        {
            "latin" => "Latin",
            "cyrillic" => "Cyrillic",
            "eslav" => "Eslav",
            "arabic" => "Arabic",
            "devanagari" => "Devanagari",
            "th" => "Thai",
            "el" => "Greek",
            "ta" => "Tamil",
            "te" => "Telugu",
            _ => "Script"
        };
    }

    /// <summary>
    /// A block goes to the Korean recognizer when it has Hangul, exactly one Han character and no
    /// kana, or at most two Han, kana, Latin or Greek characters, which includes empty readings.
    /// Remaining all-ASCII blocks with letters follow the length rule below.
    /// </summary>
    private static bool ShouldRouteToKoreanRecognizer(TextBlock block)
    {
        if (IsOcrModelDisabled(OcrModelCatalog.KoreanLanguageTag)) { return false; }

        var text = block.Text?.Trim() ?? string.Empty;
        if (text.Any(IsHangulCharacter))
        {
            return true;
        }

        // Small models often mistake Hangul for isolated Han characters.
        if (text.Count(IsHanCharacter) == 1 && !text.Any(IsKanaCharacter))
        {
            return true;
        }

        if (text.Count(character => IsHanCharacter(character) || IsKanaCharacter(character) || IsLatinCharacter(character) || IsGreekCharacter(character)) <= 2)
        {
            return true;
        }
        if (text.Length == 0 || !text.All(character => character <= 127))
        {
            return false;
        }

        var asciiLetterCount = text.Count(char.IsLetter);
        if (asciiLetterCount > 0)
        {
            // Longer or digit-free ASCII labels are only routed when the primary result is weak.
            if (asciiLetterCount > 4 || !text.Any(char.IsDigit))
            {
                var confidence = AverageScores(block.CharScores);
                return confidence is < FullResolutionFallbackConfidence;
            }
            return true;
        }

        return false;
    }

    private static KoreanLine? TryRecognizeKoreanLine(SKBitmap source, TextBlock block, TextRecognizer recognizer)
    {
        using var crop = CreateRecognizerCrop(source, block);
        if (crop is null)
        {
            return null;
        }

        var line = recognizer.GetTextLine(crop);
        var text = line.Chars is null ? string.Empty : string.Concat(line.Chars).Trim();
        return string.IsNullOrWhiteSpace(text) ? null : new KoreanLine(text, line.CharScores);
    }

    /// <summary>
    /// Needs at least one Hangul syllable, an average of 0.55 or more (0.8 for one syllable), and a
    /// Hangul share of letters and digits of at least 25% unless there are two or more syllables.
    /// It loses when more than 0.12 below the primary. A primary with Han or kana also needs the
    /// Korean score within 0.03, so Korean 0.88 against Han at 0.90 passes; with no primary scores
    /// that primary is kept.
    /// </summary>
    private static bool ShouldUseKoreanLine(string primaryText, IReadOnlyList<float>? primaryScores, KoreanLine koreanLine)
    {
        var hangulCount = koreanLine.Text.Count(IsHangulCharacter);
        if (hangulCount == 0)
        {
            return false;
        }

        var alphaNumericCount = koreanLine.Text.Count(char.IsLetterOrDigit);
        var hangulRatio = alphaNumericCount == 0 ? 0 : hangulCount / (double)alphaNumericCount;
        var koreanConfidence = AverageScores(koreanLine.Scores);
        if (koreanConfidence is null or < 0.55f)
        {
            return false;
        }
        if (hangulCount == 1 && koreanConfidence is < 0.8f)
        {
            return false;
        }

        if (hangulRatio < 0.25 && hangulCount < 2)
        {
            return false;
        }

        var primaryConfidence = AverageScores(primaryScores);
        var primaryHasCjk = primaryText.Any(IsHanCharacter) || primaryText.Any(IsKanaCharacter);
        if (primaryConfidence is not null)
        {
            // Reject the Korean line when it is clearly less confident than the primary result.
            if (koreanConfidence + 0.12f < primaryConfidence.Value)
            {
                return false;
            }
        }

        return !primaryHasCjk || koreanConfidence + 0.03f >= primaryConfidence;
    }

    /// <summary>
    /// Raw crop, then turned 180 degrees when AngleIndex is 1, then a counterclockwise quarter turn
    /// when it is at least 1.5 times taller than wide; each bitmap that gets replaced is disposed.
    /// </summary>
    private static SKBitmap? CreateRecognizerCrop(SKBitmap source, TextBlock block)
    {
        var crop = CreateRawRecognizerCrop(source, block);
        if (crop is null)
        {
            return null;
        }
        if (block.AngleIndex == 1)
        {
            var rotated = Rotate180(crop);
            crop.Dispose();
            crop = rotated;
        }

        if (crop.Height >= crop.Width * 1.5)
        {
            var rotated = RotateCounterClockwise90(crop);
            crop.Dispose();
            crop = rotated;
        }

        return crop;
    }

    /// <summary>
    /// Same padding, clamping and trimming as CreateRawCrop, taken from a single block's box.
    /// </summary>
    private static SKBitmap? CreateRawRecognizerCrop(SKBitmap source, TextBlock block)
    {
        var points = block.BoxPoints;
        if (points is null || points.Length < 4)
        {
            return null;
        }

        var left = Math.Max(0, points.Min(point => point.X) - 2);
        var top = Math.Max(0, points.Min(point => point.Y) - 2);
        var right = Math.Min(source.Width, points.Max(point => point.X) + 3);
        var bottom = Math.Min(source.Height, points.Max(point => point.Y) + 3);
        if (right <= left || bottom <= top)
        {
            return null;
        }

        var crop = new SKBitmap(new SKImageInfo(right - left, bottom - top, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (!source.ExtractSubset(crop, new SKRectI(left, top, right, bottom)))
        {
            crop.Dispose();
            return null;
        }
        var trimmed = TrimCropToInk(crop);
        if (!ReferenceEquals(trimmed, crop))
        {
            crop.Dispose();
            return trimmed;
        }
        return crop;
    }

    /// <summary>
    /// Samples every second pixel and boxes those with luma below 200 on a 0-255 scale, then pads
    /// by 3 and redraws that region on white. Ink between x 10 and 40 in a 100-wide crop keeps
    /// columns 7 through 43. The same instance comes back when no dark pixel is found or the padded
    /// box covers the whole crop, so callers compare references before disposing.
    /// </summary>
    private static SKBitmap TrimCropToInk(SKBitmap crop)
    {
        var minX = crop.Width;
        var minY = crop.Height;
        var maxX = -1;
        var maxY = -1;
        for (var y = 0; y < crop.Height; y += 2)
        {
            for (var x = 0; x < crop.Width; x += 2)
            {
                var pixel = crop.GetPixel(x, y);
                var luminance = 0.299f * pixel.Red + 0.587f * pixel.Green + 0.114f * pixel.Blue;
                if (luminance >= 200f)
                {
                    continue;
                }
                if (x < minX) { minX = x; }
                if (x > maxX) { maxX = x; }
                if (y < minY) { minY = y; }
                if (y > maxY) { maxY = y; }
            }
        }
        if (maxX < 0)
        {
            return crop;
        }
        var padding = 3;
        var leftCrop = Math.Max(0, minX - padding);
        var topCrop = Math.Max(0, minY - padding);
        var rightCrop = Math.Min(crop.Width, maxX + padding + 1);
        var bottomCrop = Math.Min(crop.Height, maxY + padding + 1);
        if (leftCrop == 0 && topCrop == 0 && rightCrop == crop.Width && bottomCrop == crop.Height)
        {
            return crop;
        }
        var trimmed = new SKBitmap(new SKImageInfo(rightCrop - leftCrop, bottomCrop - topCrop, crop.ColorType, crop.AlphaType, crop.ColorSpace));
        using var canvas = new SKCanvas(trimmed);
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(
            crop,
            new SKRect(leftCrop, topCrop, rightCrop, bottomCrop),
            new SKRect(0, 0, trimmed.Width, trimmed.Height));
        return trimmed;
    }
}
