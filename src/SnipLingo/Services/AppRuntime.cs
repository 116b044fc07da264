using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Windows;
using System.Windows.Threading;
using SnipLingo.Capture;
using SnipLingo.Core.Backend;
using SnipLingo.Core.Models;
using SnipLingo.Core.Text;
using SnipLingo.Core.Translation;
using SnipLingo.Infrastructure;
using SnipLingo.Licensing;
using SnipLingo.Models;
using SnipLingo.Windows;
using Microsoft.Win32;

namespace SnipLingo.Services;

/// <summary>
/// Single owner of the runtime objects; event handlers reach it only after InitializeAsync has
/// subscribed them.
/// </summary>
internal sealed class AppRuntime : IDisposable
{
    private readonly AppSettingsStore _settingsStore = new();
    private readonly CredentialStore _credentialStore = new();
    private readonly StartupRegistrationService _startupRegistration = new();
    private readonly ScreenCaptureService _screenCaptureService = new();
    private readonly ILocalOcrService _ocrService = LocalOcrServiceFactory.CreateDefault();
    private readonly OcrTextPostProcessor _textPostProcessor = new();
    private readonly OcrCandidateProvider _candidateProvider = CreateCandidateProvider();
    /// <summary>
    /// One HttpClient is shared by every translation client and the backend client; Dispose
    /// releases it after the backend client and the OCR service.
    /// </summary>
    private readonly HttpClient _httpClient = CreateHttpClient();
    private readonly TranslationContextHistory _translationContext = new();
    /// <summary>
    /// Admits one StartCaptureAsync at a time; the zero-timeout wait makes an overlapping request,
    /// such as a second hotkey press or a tray click, return at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _captureStartGate = new(1, 1);
    /// <summary>
    /// Every open result window, added in RegisterResultWindow and removed by its Closed handler;
    /// loops iterate over ToArray copies because closing a window changes this list.
    /// </summary>
    private readonly List<ResultWindow> _resultWindows = new();
    /// <summary>
    /// The same LocalApplicationData\SnipLingo folder that MigrateLegacyDataDirectory moves old
    /// data into; the trial, license and usage stores are created under it.
    /// </summary>
    private readonly string _licensingDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SnipLingo");
    private OpenAiTranslationClient? _openAiTranslationClient;
    private TencentCloudTranslationClient? _tencentTranslationClient;
    private MicrosoftTranslatorClient? _microsoftTranslatorClient;
    private BaiduGeneralTranslationClient? _baiduGeneralTranslationClient;
    private AliyunTranslationClient? _aliyunTranslationClient;
    private HuaweiTranslationClient? _huaweiTranslationClient;
    private VolcengineTranslationClient? _volcengineTranslationClient;
    private NiuTransTranslationClient? _niuTransTranslationClient;
    private YoudaoTranslationClient? _youdaoTranslationClient;
    private IflytekTranslationClient? _iflytekTranslationClient;
    private GoogleCloudTranslationClient? _googleCloudTranslationClient;
    private YandexTranslationClient? _yandexTranslationClient;
    private HotkeyService? _hotkeyService;
    private TrayIconService? _trayIcon;
    private CaptureCoordinator? _captureCoordinator;
    /// <summary>
    /// Token source of the capture or retranslation in flight, paired with _activeOperationWindow;
    /// only CancelActiveOperation and CompleteOperation clear it.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private ResultWindow? _activeOperationWindow;
    private SnipLingo.App.MainWindow? _settingsWindow;
    private OnboardingWindow? _onboardingWindow;
    private TrialManager? _trialManager;
    private LicenseManager? _licenseManager;
    private UsageTracker? _usageTracker;
    private BackendClient? _backendClient;
    private UsageReportService? _usageReportService;
    private StatusWatcher? _statusWatcher;
    /// <summary>
    /// Holds the single OCR warm-up task so repeated triggers don't start another;
    /// IdleReleaseAfterTimeoutAsync sets it back to null after releasing models, which allows the
    /// next trigger to warm up again.
    /// </summary>
    private Task? _ocrWarmUpTask;
    /// <summary>
    /// Created once by ScheduleIdleOcrWarmUp and never reset, so the idle warm-up runs at most once
    /// per process; Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _idleWarmUpCts;
    private CancellationTokenSource? _idleReleaseCts;
    /// <summary>
    /// _isPaused is checked by hotkey-started captures, and _isUpdatingPause blocks re-entry into
    /// SetPaused.
    /// </summary>
    private bool _isPaused;
    private bool _isUpdatingPause;
    private bool _disposed;
    /// <summary>
    /// Keeps the minimize-to-tray notification to the first minimize of each run.
    /// </summary>
    private bool _minimizeToTrayHintShown;
    /// <summary>
    /// Incremented by each capture request; StartCaptureAsync compares its own number after
    /// cancelling the previous operation and stops if it is no longer the latest.
    /// </summary>
    private int _captureRequestVersion;

    /// <summary>
    /// Delay before RunAfterStartupAsync starts its work, keeping that work out of the first
    /// seconds after launch.
    /// </summary>
    private static readonly TimeSpan StartupBackgroundWorkDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Drives one capture: hides windows, lets the user select, runs OCR and translates into a new
    /// result window. With mergeTarget set, the recognized text is appended to that existing window
    /// and no translation happens here. fromHotkey lets a paused runtime ignore hotkey presses
    /// while tray and window requests still run.
    /// </summary>
    private async Task StartCaptureAsync(bool fromHotkey = false, ResultWindow? mergeTarget = null)
    {
        // Hotkey presses are dropped while paused; tray, settings-window and result-window
        // triggers pass fromHotkey false and are never dropped for the pause.
        if (_disposed || fromHotkey && _isPaused) return;
        if (!await _captureStartGate.WaitAsync(0).ConfigureAwait(true)) return;
        try
        {
            // Stops the idle-release countdown so models are not released mid-capture; the finally
            // further down starts it again.
            CancelIdleReleaseCountdown();
            // Captures wait until onboarding is complete; until then the onboarding window is
            // shown instead of an overlay.
            if (!Settings.OnboardingCompleted) { ShowOnboarding(); return; }

            // Remembers whether settings was open so it can come back afterwards: directly in the
            // finally when no result window was made, or through SetReturnToSettingsOnClose when
            // the result window closes. A merge never reopens it.
            var reopenSettings = mergeTarget is null && _settingsWindow?.IsVisible == true;
            // Settings and onboarding are hidden at once; the try below hides them again after
            // pinned windows are hidden.
            HideSettingsAndOnboardingForCapture();

            var requestVersion = Interlocked.Increment(ref _captureRequestVersion);
            if (mergeTarget is null)
            {
                // Picks the pinned window that will show a cancelled notice: the active operation
                // window if it is pinned, otherwise the first pinned result window.
                var activeResult = _activeOperationWindow is { IsPinned: true }
                    ? _activeOperationWindow
                    : _resultWindows.FirstOrDefault(static window => window.IsPinned);
                // Cancels the previous operation and its overlays; an unpinned active window is
                // closed, a pinned one stays open.
                CancelActiveOperation(
                    keepCaptureWindows: false,
                    closeActiveWindow: _activeOperationWindow is not { IsPinned: true });
                // The pinned window keeps its source text instead of a stale loading state, with
                // retry enabled only when that text is not blank.
                if (activeResult?.IsVisible == true)
                {
                    activeResult.ShowError(
                        ResultWindowState.TranslationFailed,
                        "翻译已取消",
                        "新的框选已取消这次未完成的请求，可修改原文后重新翻译。",
                        activeResult.SourceText,
                        !string.IsNullOrWhiteSpace(activeResult.SourceText),
                        false,
                        false);
                }
            }
            // Checks again after cancelling: if Dispose ran, a pause began or a newer request took
            // over, this request ends quietly.
            if (_disposed || (fromHotkey && _isPaused) || requestVersion != Volatile.Read(ref _captureRequestVersion))
            {
                return;
            }

            // The new token source becomes the shared current one; CompleteOperation in the
            // finally clears it only if nothing has replaced it.
            var operationCancellation = new CancellationTokenSource();
            _operationCancellation = operationCancellation;
            var cancellationToken = operationCancellation.Token;
            ResultWindow? resultWindow = mergeTarget;
            CancellationTokenSource? loadingCancellation = null;
            CaptureCoordinator? captureCoordinator = null;
            // Starts empty so the finally has nothing to restore if the try fails before any
            // pinned window is hidden.
            IReadOnlyList<ResultWindow> hiddenPinnedWindows = [];
            try
            {
                // mergeTarget stays open even when unpinned, because the merged text goes into it.
                CloseUnpinnedResults(mergeTarget);
                // Pinned windows are hidden only for the overlay and screenshot and come back as
                // soon as CaptureAsync returns.
                hiddenPinnedWindows = HidePinnedResultsForCapture();
                HideSettingsAndOnboardingForCapture();
                // Yields to the dispatcher at Render priority so the hides above are rendered,
                // then DwmFlush waits for composition, so the snapshot does not contain these
                // windows.
                await Application.Current.Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Render);
                NativeMethods.DwmFlush();
                // A capture cancelled during that wait stops here before any overlay appears.
                cancellationToken.ThrowIfCancellationRequested();

                captureCoordinator = new CaptureCoordinator(_screenCaptureService);
                // OverlaysShown starts OCR warm-up and spelling prewarm while the user is still
                // selecting.
                captureCoordinator.OverlaysShown += OnCaptureOverlaysShown;
                _captureCoordinator = captureCoordinator;
                CaptureSelection? selection;
                try
                {
                    // A null selection means the user dismissed the overlay, and the capture ends
                    // without a result window.
                    selection = await captureCoordinator.CaptureAsync(cancellationToken);
                }
                finally
                {
                    // Restores pinned windows as soon as selection ends; emptying the list keeps
                    // the outer finally from showing them a second time.
                    RestorePinnedResults(hiddenPinnedWindows);
                    hiddenPinnedWindows = Array.Empty<ResultWindow>();
                }
                // Clears the shared coordinator only if it is still this one;
                // CancelActiveOperation may already have cleared or replaced it.
                if (ReferenceEquals(_captureCoordinator, captureCoordinator)) _captureCoordinator = null;
                if (selection is null) return;

                // With automatic targeting, zh-CN is only the first choice shown in the window;
                // the real target is resolved from the OCR result further down.
                var targetLanguage = Settings.UseAutomaticTargetLanguage
                    ? LanguageCatalog.Find("zh-CN")
                    : LanguageCatalog.Find(Settings.TargetLanguageCode);
                // Only a new window needs a route; a merge keeps whatever provider its window
                // already has.
                var initialRoute = mergeTarget is null
                    ? TranslationRouteResolver.Resolve(Settings.TranslationProvider, Settings, SafeReadTranslationCredentials())
                    : null;
                // The language list is limited to what the resolved provider supports, falling
                // back to the configured provider for merges.
                var targetLanguages = LanguageCatalog.WithRecent(
                    Settings.RecentTargetLanguages,
                    targetLanguage.Code,
                    TranslationProviderLanguageSupport.For(initialRoute?.ProviderKind ?? Settings.TranslationProvider));
                if (mergeTarget is null)
                {
                    // 弹出结果窗前静默刷新一次 bootstrap，让余额/状态与顶栏对齐到最新。
                    if (_backendClient is { } bc)
                    {
                        // Refresh failures other than cancellation and OutOfMemoryException are
                        // ignored so they never block the capture; cancellation reaches the outer
                        // catch.
                        try
                        {
                            await bc.RefreshBootstrapAsync(operationCancellation.Token).ConfigureAwait(true);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                        {
                        }
                    }
                    // New result window anchored to the selected bounds and the mouse release
                    // point; initialRoute cannot be null here because it was resolved for exactly
                    // this no-merge case.
                    resultWindow = new ResultWindow(
                        selection.Bounds,
                        selection.ReleasePoint,
                        targetLanguages,
                        targetLanguage,
                        Settings.Theme,
                        false,
                        initialRoute!.ProviderKind,
                        _candidateProvider,
                        HasAiConfiguration,
                        GetAvailableMachineTranslationProviders(),
                        LanguageCatalog.Complete);
                    // Marks the target language as still being resolved until SetSelectedLanguage
                    // is called after OCR.
                    if (Settings.UseAutomaticTargetLanguage) resultWindow.SetTargetResolving();
                    RegisterResultWindow(resultWindow);
                    // Recorded as the active operation window so the next capture, a pause or the
                    // window's own Closed event can cancel this operation.
                    _activeOperationWindow = resultWindow;
                    resultWindow.SetReturnToSettingsOnClose(reopenSettings);
                    // Linked to the operation token so cancelling the operation also stops the
                    // delayed loading indicator; each early exit below cancels it so the indicator
                    // cannot cover an error.
                    loadingCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    _ = ShowLoadingAfterDelayAsync(resultWindow, loadingCancellation.Token);
                }

                OcrTextResult ocrResult;
                // The crop is cut from the selection's snapshot at the selected bounds, and OCR
                // works on that crop alone.
                using (selection)
                using (var selectedImage = selection.Snapshot.Crop(selection.Bounds))
                {
                    selection.Dispose();
                    // Runs the black-frame check and OCR on the thread pool, then resumes on the
                    // UI thread to update the window.
                    var (isBlackFrame, initialOcrResult) = await RecognizeSelectionAsync(selectedImage, cancellationToken).ConfigureAwait(true);
                    // A nearly black crop means the screen content could not be captured, so no
                    // OCR is attempted.
                    if (isBlackFrame)
                    {
                        loadingCancellation?.Cancel();
                        // resultWindow is either the merge target or the window created above, so
                        // it is set on this path.
                        resultWindow.ShowError(
                            ResultWindowState.CaptureFailed,
                            "无法捕获该区域",
                            "该画面可能受 DRM、UAC 安全桌面或应用保护机制限制。");
                        return;
                    }

                    // A null result from a non-black frame counts as a failure and ends in the
                    // general error handler below.
                    ocrResult = initialOcrResult
                        ?? throw new InvalidOperationException("OCR 未返回识别结果。");
                }
                // Catches a cancellation that arrived while OCR was finishing, before anything is
                // shown.
                cancellationToken.ThrowIfCancellationRequested();

                if (Settings.EnableEnglishSpellingCorrection)
                {
                    // Spelling correction runs on the thread pool and is skipped when the setting
                    // is off.
                    ocrResult = await Task.Run(() => _textPostProcessor.Apply(ocrResult), cancellationToken);
                }

                // Blank OCR text gets a no-text error instead of an empty translation request.
                if (string.IsNullOrWhiteSpace(ocrResult.Text))
                {
                    loadingCancellation?.Cancel();
                    resultWindow.ShowError(ResultWindowState.NoText, "未识别到文字", "请尝试扩大选区，或选择更清晰的文字区域。");
                    return;
                }
                // Text longer than TranslationRequest.MaximumTextLength is refused before any
                // request is built.
                if (ocrResult.Text.Length > TranslationRequest.MaximumTextLength)
                {
                    loadingCancellation?.Cancel();
                    resultWindow.ShowError(ResultWindowState.OcrFailed, "选区文字过多", "单次最多翻译 10,000 个字符，请缩小选区。");
                    return;
                }

                // Merge path: append the new part to the existing window and return without
                // translating here.
                if (ReferenceEquals(resultWindow, mergeTarget))
                {
                    // TryAppendSourcePart returning false means the combined text would be too
                    // long; the window keeps its current source text with retry enabled.
                    if (!mergeTarget.TryAppendSourcePart(selection.Bounds, ocrResult))
                    {
                        mergeTarget.ShowError(
                            ResultWindowState.OcrFailed,
                            "选区文字过多",
                            "合并后的总字数不能超过 10,000 个字符，请缩小选区。",
                            mergeTarget.SourceText,
                            true,
                            false,
                            false);
                    }
                    return;
                }

                // Automatic targeting is now resolved from the recognized text; otherwise the
                // configured code is looked up again.
                targetLanguage = Settings.UseAutomaticTargetLanguage
                    ? AutomaticTargetLanguageResolver.Resolve(ocrResult)
                    : LanguageCatalog.Find(Settings.TargetLanguageCode);
                resultWindow.SetSelectedLanguage(targetLanguage);
                // Runs the full translation; it reports its own errors in the window, and any
                // OperationCanceledException it rethrows lands in the catch below.
                await TranslateIntoWindowAsync(resultWindow, ocrResult, targetLanguage, instructions: null, cancellationToken);
                // If translation finished within the 150 ms loading delay, this keeps the loading
                // indicator from appearing over the result.
                loadingCancellation?.Cancel();
            }
            catch (OperationCanceledException) { }
            catch (ScreenCaptureException exception)
            {
                // Errors are shown only when this operation was not cancelled; a cancelled capture
                // ends silently.
                if (!cancellationToken.IsCancellationRequested)
                    ShowErrorAtCursor("无法开始框选", exception.Message, ResultWindowState.CaptureFailed);
            }
            catch (OcrUnavailableException exception)
            {
                // OCR unavailability is shown in the result window with a settings button when one
                // exists, otherwise in a small window at the cursor.
                if (!cancellationToken.IsCancellationRequested && resultWindow is not null)
                    resultWindow.ShowError(ResultWindowState.OcrFailed, "本地 OCR 不可用", exception.Message, showOpenSettings: true);
                else if (!cancellationToken.IsCancellationRequested)
                    ShowErrorAtCursor("本地 OCR 不可用", exception.Message, ResultWindowState.OcrFailed);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Any other failure, including the missing OCR result above, gets a generic
                // message; OutOfMemoryException is not caught.
                if (!cancellationToken.IsCancellationRequested && resultWindow is not null) resultWindow.ShowError(ResultWindowState.OcrFailed, "处理失败", "SnipLingo 无法完成这次识别，请重新框选。");
                else if (!cancellationToken.IsCancellationRequested) ShowErrorAtCursor("处理失败", "SnipLingo 无法完成这次识别，请重新框选。", ResultWindowState.OcrFailed);
            }
            finally
            {
                // Cleanup for every outcome: pinned windows come back, the loading indicator
                // stops, and the shared operation state is cleared if it still belongs to this
                // capture.
                RestorePinnedResults(hiddenPinnedWindows);
                if (ReferenceEquals(_captureCoordinator, captureCoordinator))
                    _captureCoordinator = null;
                loadingCancellation?.Cancel();
                loadingCancellation?.Dispose();
                CompleteOperation(operationCancellation);
                // Settings reopens here only when no result window exists; with one, the window's
                // ReturnToSettingsOnClose flag handles it on close.
                if (reopenSettings && resultWindow is null)
                    _ = ShowSettingsAsync();
                // Restarts the idle-release timer, now measured from the end of this capture.
                BeginIdleReleaseCountdown();
            }
        }
        catch (ObjectDisposedException) when (_disposed) { }
        finally { _captureStartGate.Release(); }
    }

    /// <summary>
    /// Returns (true, null) for a nearly black crop and (false, result) otherwise; that result can
    /// still be null, and the caller checks it.
    /// </summary>
    private async Task<(bool IsBlackFrame, OcrTextResult? Result)> RecognizeSelectionAsync(System.Drawing.Bitmap crop, CancellationToken cancellationToken) =>
        await Task.Run<(bool IsBlackFrame, OcrTextResult? Result)>(async () =>
        {
            // Skip a wholly-unavailable black frame; the selected region is not cropped or resampled here.
            if (CaptureSnapshot.IsNearlyBlack(crop))
            {
                return (true, null);
            }
            // ConfigureAwait(false) keeps this part on the pool; the outer await returns to the UI
            // thread.
            var ocr = await _ocrService.RecognizeAsync(crop, cancellationToken).ConfigureAwait(false);
            return (false, ocr);
        }, cancellationToken).ConfigureAwait(true);

    /// <summary>
    /// Shows the loading state only if work takes longer than 150 ms, so fast results don't flash a
    /// spinner; a cancel from the linked token ends it quietly.
    /// </summary>
    private async Task ShowLoadingAfterDelayAsync(ResultWindow window, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(150, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            window.ShowDelayedLoading();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Starts OCR warm-up at most once until the idle release clears _ocrWarmUpTask; OCR services
    /// that don't implement IWarmableOcrService are skipped.
    /// </summary>
    private void BeginOcrWarmUp()
    {
        if (_ocrWarmUpTask is not null ||
            _ocrService is not IWarmableOcrService warmable)
        {
            return;
        }

        _ocrWarmUpTask = WarmUpOcrSafelyAsync(warmable);
    }

    /// <summary>
    /// Swallows everything except OutOfMemoryException, so the stored _ocrWarmUpTask does not fault
    /// and awaiting it elsewhere does not throw.
    /// </summary>
    private async Task WarmUpOcrSafelyAsync(IWarmableOcrService warmable)
    {
        try
        {
            await warmable.WarmUpAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Only the first call schedules work, since _idleWarmUpCts stays set afterwards.
    /// </summary>
    private void ScheduleIdleOcrWarmUp()
    {
        if (_disposed || _idleWarmUpCts is not null) return;
        _idleWarmUpCts = new CancellationTokenSource();
        _ = IdleOcrWarmUpAsync(_idleWarmUpCts.Token);
    }

    /// <summary>
    /// Waits IdleOcrWarmUpDelay, eight seconds, after startup, warms up OCR and then starts the
    /// idle-release countdown; a cancel from Dispose ends it silently.
    /// </summary>
    private async Task IdleOcrWarmUpAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Continues on the UI thread, where captures also touch the idle countdown.
            await Task.Delay(IdleOcrWarmUpDelay, cancellationToken).ConfigureAwait(true);
            // Checks again after the delay in case cancellation raced the timer.
            cancellationToken.ThrowIfCancellationRequested();
            BeginOcrWarmUp();
            // Awaits the warm-up even when a capture started it first, so the countdown begins
            // only after it completes.
            if (_ocrWarmUpTask is not null) await _ocrWarmUpTask.ConfigureAwait(true);
            // Measure idle time from when warm-up has actually finished, not from startup.
            BeginIdleReleaseCountdown();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Restarts the countdown: the previous token source is cancelled and disposed, so only the
    /// newest timer can release models. Example: captures ending at 0 s and 90 s leave a single
    /// timer that fires at about 210 s.
    /// </summary>
    private void BeginIdleReleaseCountdown()
    {
        if (_disposed) return;
        _idleReleaseCts?.Cancel();
        _idleReleaseCts?.Dispose();
        _idleReleaseCts = new CancellationTokenSource();
        _ = IdleReleaseAfterTimeoutAsync(_idleReleaseCts.Token);
    }

    /// <summary>
    /// After IdleReleaseTimeout, two minutes, without a cancel, frees OCR models, spelling data and
    /// candidate data, then compacts the heap and trims the working set; ConfigureAwait(false)
    /// means this part runs on a pool thread.
    /// </summary>
    private async Task IdleReleaseAfterTimeoutAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(IdleReleaseTimeout, cancellationToken).ConfigureAwait(false);
            // Also stops if Dispose ran during the delay, when the services may already be
            // disposed.
            if (cancellationToken.IsCancellationRequested || _disposed) return;

            // In this idle state, let a returned/cancelled flow release its active session.
            _ocrService.ReleaseUnusedModels();
            // Clearing the task lets the next overlay or idle trigger warm up the released models
            // again.
            _ocrWarmUpTask = null;
            _textPostProcessor.ReleaseUnused();
            _candidateProvider.ReleaseUnused();
            CompactManagedHeap();
            TrimProcessWorkingSet();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// CompactOnce makes the next blocking full collection also compact the large object heap,
    /// after which the setting reverts to its default; the forced compacting collection follows the
    /// model release. Failures are ignored.
    /// </summary>
    private static void CompactManagedHeap()
    {
        try
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: true, compacting: true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Passing -1 for both sizes to SetProcessWorkingSetSize asks Windows to trim as many pages as
    /// it can from the process working set; errors are ignored.
    /// </summary>
    private static void TrimProcessWorkingSet()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            NativeMethods.SetProcessWorkingSetSize(process.Handle, new IntPtr(-1), new IntPtr(-1));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Only cancels; BeginIdleReleaseCountdown disposes this source when it replaces it, and
    /// Dispose disposes the last one.
    /// </summary>
    private void CancelIdleReleaseCountdown()
    {
        _idleReleaseCts?.Cancel();
    }

    public string AppVersion => typeof(AppRuntime).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    internal OcrCandidateProvider CandidateProvider => _candidateProvider;

    /// <summary>
    /// Loads the similar-character list from a file next to the executable; a missing file or a
    /// read error gives an empty provider, so startup goes on.
    /// </summary>
    private static OcrCandidateProvider CreateCandidateProvider()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "chinese_shape_similar.txt");
            return File.Exists(path)
                // File.ReadLines is lazy.
                ? new OcrCandidateProvider(File.ReadLines(path))
                : new(Array.Empty<string>());
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new(Array.Empty<string>());
        }
    }

    /// <summary>
    /// Shared client settings: gzip, deflate and brotli decoding, a 10-second connect timeout, TLS
    /// 1.2 and 1.3 only, and pooled connections recycled every 5 minutes so long-running pools pick
    /// up DNS changes.
    /// </summary>
    internal static HttpClient CreateHttpClient() => new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.GZip
            | System.Net.DecompressionMethods.Deflate
            | System.Net.DecompressionMethods.Brotli,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        // Honor the Windows/WinINET system proxy (Clash/Surge/v2rayN etc.) instead of
        // bypassing it via Proxy = null.
        UseProxy = true,
        Proxy = WebRequest.GetSystemWebProxy(),
        SslOptions = { EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 }
    }, disposeHandler: true);

    /// <summary>
    /// Moves data from LocalApplicationData\ScreenLingo to LocalApplicationData\SnipLingo. When the
    /// new folder does not exist the whole folder is moved; otherwise files are copied one by one,
    /// keeping the subfolder layout, and the old folder is deleted. Any failure is swallowed, and
    /// because the delete comes last, a partly copied old folder is tried again on the next start.
    /// </summary>
    private static void MigrateLegacyDataDirectory()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var legacy = Path.Combine(localAppData, "ScreenLingo");
        var current = Path.Combine(localAppData, "SnipLingo");
        if (!Directory.Exists(legacy)) return;
        try
        {
            if (!Directory.Exists(current))
            {
                Directory.Move(legacy, current);
                return;
            }
            foreach (var file in Directory.EnumerateFiles(legacy, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(legacy, file);
                var target = Path.Combine(current, relative);
                // Creates intermediate folders for files from nested subdirectories.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // 新目录若已存在同名文件就不覆盖；settings.json 例外，总是以旧目录为准覆盖。
                if (!File.Exists(target)
                    || relative.Equals("settings.json", StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(file, target, overwrite: true);
                }
            }
            Directory.Delete(legacy, recursive: true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Waits StartupBackgroundWorkDelay, then runs the work; ConfigureAwait(false) means the work
    /// starts on a pool thread, and its failures other than OutOfMemoryException are swallowed.
    /// </summary>
    private static async Task RunAfterStartupAsync(Func<Task> work)
    {
        try
        {
            await Task.Delay(StartupBackgroundWorkDelay).ConfigureAwait(false);
            await work().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Sets everything up in order: data migration, settings, OCR options, translation clients,
    /// licensing and backend, a time-limited bootstrap, then either the preview UI or the hotkeys,
    /// tray and first window. Captures can only be requested once this has wired the hotkey and
    /// tray events.
    /// </summary>
    public async Task InitializeAsync(string[] arguments)
    {
        // --background starts quietly: no settings or onboarding window, only tray notifications.
        var isBackgroundLaunch = arguments.Contains("--background", StringComparer.OrdinalIgnoreCase);
        // Runs before anything reads the SnipLingo data folder, including the licensing stores
        // created below.
        MigrateLegacyDataDirectory();
        Settings = await _settingsStore.LoadAsync();
        // Static PaddleOcrService options are taken from settings before any model is requested;
        // EnglishWordLookup lets OCR consult the post-processor's word list.
        PaddleOcrService.HandwritingPreprocessingEnabled = true;
        PaddleOcrService.TurboModeEnabled = Settings.EnableTurboOcrMode;
        PaddleOcrService.DisabledOcrModels = new HashSet<string>(Settings.DisabledOcrModels, StringComparer.OrdinalIgnoreCase);
        PaddleOcrService.EnglishWordLookup = _textPostProcessor.IsKnownWord;
        _ocrService.EnsurePrimaryModelInBackground();
        // Spelling prewarm waits two seconds after startup and runs only when spelling correction
        // is on or turbo OCR is off, the same condition OnCaptureOverlaysShown uses.
        _ = RunAfterStartupAsync(() =>
        {
            if (Settings.EnableEnglishSpellingCorrection || !PaddleOcrService.TurboModeEnabled)
            {
                _textPostProcessor.Prewarm();
            }
            return Task.CompletedTask;
        });
        SystemTheme.Apply(Application.Current, Settings.Theme);
        // Every provider client is created here on the shared _httpClient;
        // RequireTranslationClient throws if it is called before this point.
        _openAiTranslationClient = new OpenAiTranslationClient(_httpClient);
        _tencentTranslationClient = new TencentCloudTranslationClient(_httpClient);
        _microsoftTranslatorClient = new MicrosoftTranslatorClient(_httpClient);
        _baiduGeneralTranslationClient = new BaiduGeneralTranslationClient(_httpClient);
        _aliyunTranslationClient = new AliyunTranslationClient(_httpClient);
        _huaweiTranslationClient = new HuaweiTranslationClient(_httpClient);
        _volcengineTranslationClient = new VolcengineTranslationClient(_httpClient);
        _niuTransTranslationClient = new NiuTransTranslationClient(_httpClient);
        _youdaoTranslationClient = new YoudaoTranslationClient(_httpClient);
        _iflytekTranslationClient = new IflytekTranslationClient(_httpClient);
        _googleCloudTranslationClient = new GoogleCloudTranslationClient(_httpClient);
        _yandexTranslationClient = new YandexTranslationClient(_httpClient);
        _trialManager = new TrialManager(_licensingDataDir);
        _licenseManager = new LicenseManager(_licensingDataDir);
        // Usage tracking is keyed by the machine fingerprint, which the backend client also
        // receives.
        _usageTracker = new UsageTracker(_licensingDataDir, MachineFingerprint.GetFingerprint());
        var clientVersion = typeof(AppRuntime).Assembly.GetName().Version?.ToString() ?? "0.1.0";
        // The backend client's callbacks keep the local license in step with the server: an issued
        // license is activated locally, and an unauthorized response invalidates it.
        _backendClient = new BackendClient(
            _httpClient,
            _credentialStore,
            MachineFingerprint.GetFingerprint(),
            clientVersion,
            onLicenseIssued: license =>
            {
                _licenseManager?.Activate(license);
            },
            onUnauthorized: () =>
            {
                _licenseManager?.Invalidate();
            });
        _usageReportService = new UsageReportService(_backendClient, _licensingDataDir);
        _statusWatcher = new StatusWatcher(_backendClient);
        _statusWatcher.LicenseStateChanged += OnStatusWatcherChanged;

        // 启动时先 bootstrap，最多等 5 秒；超时则继续运行。
        try
        {
            // One 5-second budget covers both the bootstrap and the usage flush; a timeout is
            // swallowed so the app starts offline, while other exceptions reach the caller.
            using var startupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _backendClient.StartAsync(startupTimeout.Token);
            await _usageReportService.FlushAsync(startupTimeout.Token);
        }
        catch (OperationCanceledException) { }
        // The watcher starts after the bootstrap attempt, whether or not that attempt succeeded.
        _statusWatcher?.Start();

        if (Application.Current is SnipLingo.App.App app)
        {
            // A second launch that asks for settings arrives here through this App event.
            app.ShowSettingsFromExternalLaunchRequested += OnShowSettingsFromExternalLaunchRequested;
        }
        // Preview mode returns before hotkeys, tray and system event hooks are set up.
        if (arguments.FirstOrDefault(argument => argument.StartsWith("--ui-preview", StringComparison.OrdinalIgnoreCase)) is { } previewArgument)
        {
            await ShowPreviewAsync(previewArgument);
            return;
        }

        // Explicit shutdown keeps the process alive with every window closed, leaving only the
        // tray icon; ExitApplication ends it.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _hotkeyService = new HotkeyService();
        // The handlers discard the returned tasks; StartCaptureAsync catches its own failures.
        _hotkeyService.Pressed += (_, _) => _ = StartCaptureAsync(fromHotkey: true);
        _hotkeyService.SettingsPressed += (_, _) => _ = ShowSettingsAsync();
        _trayIcon = new TrayIconService(Settings);
        _trayIcon.StartCaptureRequested += (_, _) => _ = StartCaptureAsync();
        _trayIcon.OpenSettingsRequested += (_, _) => _ = ShowSettingsAsync();
        _trayIcon.PauseChanged += (_, paused) => SetPaused(paused);
        _trayIcon.ExitRequested += (_, _) => ExitApplication();

        // A hotkey taken by another program only warns; on a foreground launch after onboarding,
        // settings opens so a new combination can be recorded.
        if (!_hotkeyService.TryRegister(Settings.HotkeyModifiers, Settings.HotkeyKey))
        {
            _trayIcon.ShowNotification("快捷键不可用", "当前快捷键已被其他程序占用，请在设置中录制新的组合键。", System.Windows.Forms.ToolTipIcon.Warning);
            if (Settings.OnboardingCompleted && !isBackgroundLaunch) await ShowSettingsAsync();
        }
        if (Settings.EnableOpenSettingsHotkey && !_hotkeyService.TryRegisterSettings(Settings.OpenSettingsHotkeyModifiers, Settings.OpenSettingsHotkeyKey))
        {
            _trayIcon.ShowNotification("打开设置快捷键不可用", "该组合键已被其他程序占用，请在设置中录制新的组合键。", System.Windows.Forms.ToolTipIcon.Warning);
        }
        SystemEvents.DisplaySettingsChanging += OnDisplaySettingsChanging;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        // First run: a background launch posts only a tray hint, and a normal launch opens
        // onboarding; after onboarding, a normal launch opens settings.
        if (!Settings.OnboardingCompleted)
        {
            if (isBackgroundLaunch) _trayIcon.ShowNotification("SnipLingo 需要配置", "点击托盘图标打开设置并完成翻译服务配置。", System.Windows.Forms.ToolTipIcon.Info);
            else ShowOnboarding();
        }
        else if (!isBackgroundLaunch)
        {
            await ShowSettingsAsync();
        }

        // 启动后在空闲时预热一次 OCR；失败会被静默吞掉，不影响主功能。
        ScheduleIdleOcrWarmUp();
    }

    /// <summary>
    /// Teardown that runs once: timers are cancelled, event subscriptions removed, the running
    /// operation cancelled and windows closed, then the services are disposed, with the shared
    /// HttpClient and the capture gate last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set first so handlers triggered by the closes below, such as a result window's Closed
        // handler, see the shutdown and don't reopen settings.
        _disposed = true;
        _idleWarmUpCts?.Cancel();
        _idleReleaseCts?.Cancel();
        _idleWarmUpCts?.Dispose();
        _idleReleaseCts?.Dispose();
        if (Application.Current is SnipLingo.App.App app)
        {
            app.ShowSettingsFromExternalLaunchRequested -= OnShowSettingsFromExternalLaunchRequested;
        }
        // An InvalidOperationException while unsubscribing from SystemEvents is ignored during
        // shutdown.
        try
        {
            SystemEvents.DisplaySettingsChanging -= OnDisplaySettingsChanging;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        }
        catch (InvalidOperationException) { }
        CancelActiveOperation();
        // 关闭结果窗口会触发它们自己的清理逻辑；这里保留快照后再逐个释放。
        foreach (var resultWindow in _resultWindows.ToArray())
            resultWindow.Close();
        _settingsWindow?.Close();
        _onboardingWindow?.Close();
        _statusWatcher?.Dispose();
        _trayIcon?.Dispose();
        _hotkeyService?.Dispose();
        _usageReportService?.Dispose();
        _backendClient?.Dispose();
        _ocrService.Dispose();
        _httpClient.Dispose();
        _captureStartGate.Dispose();
    }

    /// <summary>
    /// Pausing unregisters both hotkeys and cancels and closes the active operation; resuming
    /// registers them again and stays paused if either registration fails. The tray always shows
    /// the final state.
    /// </summary>
    private void SetPaused(bool paused)
    {
        // Re-entrant calls made while a pause change is in progress return at once.
        if (_isUpdatingPause) return;
        _isUpdatingPause = true;
        _isPaused = paused;
        if (paused)
        {
            _hotkeyService?.Unregister();
            _hotkeyService?.UnregisterSettings();
            CancelActiveOperation(closeActiveWindow: true);
        }
        else if (_hotkeyService is not null)
        {
            var registeredPrimary = _hotkeyService.TryRegister(Settings.HotkeyModifiers, Settings.HotkeyKey);
            // The settings hotkey counts as registered when it is turned off.
            var registeredSettings = !Settings.EnableOpenSettingsHotkey || _hotkeyService.TryRegisterSettings(Settings.OpenSettingsHotkeyModifiers, Settings.OpenSettingsHotkeyKey);
            if (!registeredPrimary || !registeredSettings)
            {
                // If only the settings hotkey failed, the primary hotkey stays registered, but the
                // paused flag still makes StartCaptureAsync ignore its presses.
                _isPaused = true;
                _trayIcon?.ShowNotification("无法恢复快捷键", "快捷键当前被其他程序占用，请在设置中修改。", System.Windows.Forms.ToolTipIcon.Warning);
            }
        }
        _trayIcon?.SetPaused(_isPaused);
        _isUpdatingPause = false;
    }

    /// <summary>
    /// Cancels any capture or translation while display settings are changing; the call is posted
    /// to the UI dispatcher, where the windows live.
    /// </summary>
    private void OnDisplaySettingsChanging(object? sender, EventArgs eventArgs) =>
        Application.Current.Dispatcher.BeginInvoke(() => CancelActiveOperation());

    /// <summary>
    /// Console or remote connects and disconnects and session locks cancel the running operation;
    /// other reasons, such as an unlock, are ignored.
    /// </summary>
    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs eventArgs)
    {
        if (eventArgs.Reason is SessionSwitchReason.ConsoleConnect
            or SessionSwitchReason.ConsoleDisconnect
            or SessionSwitchReason.RemoteConnect
            or SessionSwitchReason.RemoteDisconnect
            or SessionSwitchReason.SessionLock)
        {
            Application.Current.Dispatcher.BeginInvoke(() => CancelActiveOperation());
        }
    }

    /// <summary>
    /// Applies the theme setting again when system preferences change, on the UI thread.
    /// </summary>
    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs eventArgs) =>
        Application.Current.Dispatcher.BeginInvoke(() => SystemTheme.Apply(Application.Current, Settings.Theme));

    /// <summary>
    /// Takes and clears the shared operation fields before cancelling, so a CompleteOperation that
    /// runs later finds a different source or none and leaves it alone. keepCaptureWindows leaves
    /// the capture coordinator running; closeActiveWindow false keeps the window open, as the
    /// stop-streaming and window-closed handlers need.
    /// </summary>
    private void CancelActiveOperation(bool keepCaptureWindows = false, bool closeActiveWindow = true)
    {
        var operationCancellation = _operationCancellation;
        var activeWindow = _activeOperationWindow;
        _operationCancellation = null;
        _activeOperationWindow = null;
        operationCancellation?.Cancel();
        operationCancellation?.Dispose();
        if (!keepCaptureWindows)
        {
            _captureCoordinator?.Cancel();
            _captureCoordinator = null;
        }
        if (closeActiveWindow && activeWindow?.IsVisible == true)
            activeWindow.Close();
    }

    /// <summary>
    /// Called by the operation that created operationCancellation; it clears the shared fields and
    /// disposes the source only when that source is still current, so a newer operation keeps its
    /// state. A replaced source was already disposed by CancelActiveOperation.
    /// </summary>
    private void CompleteOperation(CancellationTokenSource operationCancellation)
    {
        if (!ReferenceEquals(_operationCancellation, operationCancellation))
            return;

        _operationCancellation = null;
        _activeOperationWindow = null;
        operationCancellation.Dispose();
    }

    /// <summary>
    /// Closes unpinned result windows other than exceptWindow, with transitions off so they vanish
    /// before the screenshot.
    /// </summary>
    private void CloseUnpinnedResults(ResultWindow? exceptWindow = null)
    {
        foreach (var window in _resultWindows.ToArray().Where(window => !window.IsPinned && !ReferenceEquals(window, exceptWindow)))
        {
            WindowEffects.SetTransitionsEnabled(window, false);
            window.Close();
        }
    }

    /// <summary>
    /// Returns exactly the pinned windows it hid, so RestorePinnedResults shows only those again.
    /// </summary>
    private IReadOnlyList<ResultWindow> HidePinnedResultsForCapture()
    {
        var visiblePinned = _resultWindows.ToArray().Where(window => window.IsPinned && window.IsVisible).ToArray();
        foreach (var window in visiblePinned)
        {
            HideWindowForCapture(window);
        }

        return visiblePinned;
    }

    private void HideSettingsAndOnboardingForCapture()
    {
        if (_settingsWindow is not null) HideWindowForCapture(_settingsWindow);
        if (_onboardingWindow is not null) HideWindowForCapture(_onboardingWindow);
    }

    /// <summary>
    /// Transitions are turned off so the hide is immediate; the native handle is also hidden with
    /// ShowWindow(0), which is SW_HIDE, and DwmFlush waits for the compositor to present a frame. A
    /// window that was never shown has no handle, so that step is skipped. Transitions are turned
    /// back on for later use.
    /// </summary>
    private static void HideWindowForCapture(Window window)
    {
        WindowEffects.SetTransitionsEnabled(window, false);
        window.Hide();
        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
        {
            NativeMethods.ShowWindow(handle, 0);
            NativeMethods.DwmFlush();
        }
        WindowEffects.SetTransitionsEnabled(window, true);
    }

    /// <summary>
    /// Shows the hidden pinned windows again, skipping any that closed meanwhile or are already
    /// visible; does nothing after Dispose.
    /// </summary>
    private void RestorePinnedResults(IReadOnlyList<ResultWindow> windows)
    {
        if (_disposed) return;
        foreach (var window in windows)
        {
            if (!_resultWindows.Contains(window) || window.IsVisible) continue;
            window.Show();
            window.RestorePinnedState();
            WindowEffects.SetTransitionsEnabled(window, true);
        }
    }

    /// <summary>
    /// A Win32Exception from the credential store gives EmptyTranslationCredentials instead of an
    /// error; other exceptions still reach the caller.
    /// </summary>
    private TranslationCredentials SafeReadTranslationCredentials()
    {
        try { return _credentialStore.ReadTranslationCredentials(); }
        catch (System.ComponentModel.Win32Exception) { return EmptyTranslationCredentials; }
    }

    /// <summary>
    /// Fallback returned when the credential store cannot be read.
    /// </summary>
    internal static readonly TranslationCredentials EmptyTranslationCredentials =
        new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Maps a provider kind to the client created in InitializeAsync; an unknown kind, or a call
    /// before initialization, throws InvalidOperationException.
    /// </summary>
    private ITranslationClient RequireTranslationClient(TranslationProviderKind providerKind) =>
        (providerKind switch
        {
            TranslationProviderKind.OpenAiCompatible => (ITranslationClient?)_openAiTranslationClient,
            TranslationProviderKind.TencentCloud => _tencentTranslationClient,
            TranslationProviderKind.MicrosoftTranslator => _microsoftTranslatorClient,
            TranslationProviderKind.BaiduGeneral => _baiduGeneralTranslationClient,
            TranslationProviderKind.Aliyun => _aliyunTranslationClient,
            TranslationProviderKind.HuaweiCloud => _huaweiTranslationClient,
            TranslationProviderKind.Volcengine => _volcengineTranslationClient,
            TranslationProviderKind.NiuTrans => _niuTransTranslationClient,
            TranslationProviderKind.Youdao => _youdaoTranslationClient,
            TranslationProviderKind.Iflytek => _iflytekTranslationClient,
            TranslationProviderKind.GoogleCloud => _googleCloudTranslationClient,
            TranslationProviderKind.Yandex => _yandexTranslationClient,
            _ => null
        }) ?? throw new InvalidOperationException("翻译服务尚未初始化。");

    /// <summary>
    /// Builds the provider description from credentials; several providers get a fixed region
    /// string, Microsoft's region comes from settings, and the OpenAI-compatible endpoint takes
    /// BaseUrl and Model from settings. An unknown kind throws ArgumentOutOfRangeException, which
    /// is an ArgumentException, so TranslateIntoWindowAsync reports it as an invalid configuration.
    /// </summary>
    private static TranslationProvider CreateTranslationProvider(
        TranslationProviderKind providerKind,
        AppSettings settings,
        TranslationCredentials credentials) =>
        providerKind switch
        {
            TranslationProviderKind.TencentCloud => new TencentCloudTranslationProvider(
                credentials.TencentSecretId,
                credentials.TencentSecretKey,
                "ap-guangzhou"),
            TranslationProviderKind.OpenAiCompatible => new TranslationEndpoint(
                settings.BaseUrl,
                settings.Model,
                credentials.OpenAiApiKey),
            TranslationProviderKind.MicrosoftTranslator => new MicrosoftTranslatorProvider(
                credentials.MicrosoftSubscriptionKey,
                settings.MicrosoftRegion),
            TranslationProviderKind.BaiduGeneral => new BaiduGeneralTranslationProvider(
                credentials.BaiduAppId,
                credentials.BaiduSecretKey),
            TranslationProviderKind.Aliyun => new AliyunTranslationProvider(
                credentials.AliyunAccessKeyId,
                credentials.AliyunAccessKeySecret,
                "cn-hangzhou"),
            TranslationProviderKind.HuaweiCloud => new HuaweiTranslationProvider(
                credentials.HuaweiAccessKey,
                credentials.HuaweiSecretKey,
                credentials.HuaweiProjectId,
                "cn-north-4"),
            TranslationProviderKind.Volcengine => new VolcengineTranslationProvider(
                credentials.VolcengineAccessKeyId,
                credentials.VolcengineSecretAccessKey,
                "cn-north-1"),
            TranslationProviderKind.NiuTrans => new NiuTransTranslationProvider(
                credentials.NiuTransApiKey,
                credentials.NiuTransAppId),
            TranslationProviderKind.Youdao => new YoudaoTranslationProvider(
                credentials.YoudaoAppKey,
                credentials.YoudaoAppSecret),
            TranslationProviderKind.Iflytek => new IflytekTranslationProvider(
                credentials.IflytekAppId,
                credentials.IflytekApiKey,
                credentials.IflytekApiSecret),
            TranslationProviderKind.GoogleCloud => new GoogleCloudTranslationProvider(
                credentials.GoogleApiKey),
            TranslationProviderKind.Yandex => new YandexTranslationProvider(
                credentials.YandexApiKey),
            _ => throw new ArgumentOutOfRangeException(nameof(providerKind))
        };

    /// <summary>
    /// Machine-translation choices for the result window: configured providers without the AI one,
    /// plus NiuTrans when the backend pool is on, then limited to TencentCloud, BaiduGeneral and
    /// NiuTrans. Example: TencentCloud, GoogleCloud and OpenAiCompatible configured with the pool
    /// on gives TencentCloud and NiuTrans.
    /// </summary>
    private IReadOnlyList<TranslationProviderKind> GetAvailableMachineTranslationProviders()
    {
        var credentials = SafeReadTranslationCredentials();
        var providers = TranslationRouteResolver.GetConfiguredProviders(Settings, credentials)
            .Where(provider => provider != TranslationProviderKind.OpenAiCompatible)
            .ToList();
        // 后台开放小牛号池时，小牛也作为候选。
        if (_backendClient?.Bootstrap?.NiuTransProxyEnabled == true && !providers.Contains(TranslationProviderKind.NiuTrans))
        {
            providers.Add(TranslationProviderKind.NiuTrans);
        }
        return providers
            .Where(provider => provider is TranslationProviderKind.TencentCloud or TranslationProviderKind.BaiduGeneral or TranslationProviderKind.NiuTrans)
            .ToList();
    }

    /// <summary>
    /// AI is offered when the backend AI proxy is on or a complete OpenAI-compatible setup exists;
    /// credentials are read again on each access.
    /// </summary>
    private bool HasAiConfiguration =>
        _backendClient?.Bootstrap?.AiProxyEnabled == true
        || TranslationRouteResolver.IsComplete(
            TranslationProviderKind.OpenAiCompatible,
            Settings,
            SafeReadTranslationCredentials());

    /// <summary>
    /// True only when the server quota snapshot says so; no snapshot counts as false.
    /// </summary>
    internal bool IsBuyoutUser => _backendClient?.RemoteQuota?.IsBuyout == true;

    /// <summary>
    /// Persists the flag once, and later calls return before saving; the save runs in the
    /// background and its errors are swallowed.
    /// </summary>
    internal void MarkBuyoutNoticeShown()
    {
        if (Settings.BuyoutNoticeShown) return;
        Settings.BuyoutNoticeShown = true;
        _ = PersistSettingsAsync();
    }

    private async Task PersistSettingsAsync()
    {
        try { await _settingsStore.SaveAsync(Settings).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    /// <summary>
    /// 返回当前订阅状态：在线且缓存快照存在时，直接使用服务器权威值。
    /// 离线或 bootstrap 尚未完成时退回本地 trial/license。
    /// </summary>
    internal LicenseStatus GetLicenseStatus()
    {
        // Online, the snapshot's status string decides; any value other than active or trial, such
        // as revoked, counts as expired.
        if (_backendClient?.IsOnline == true && _backendClient.RemoteQuota is { } snapshot)
        {
            return snapshot.Status switch
            {
                "active" => LicenseStatus.Active,
                "trial" => LicenseStatus.Trial,
                _ => LicenseStatus.Expired
            };
        }
        // Offline or without a snapshot: a valid license or the offline grace period counts as
        // active, then an active trial, otherwise expired.
        if (_licenseManager?.IsLicensed() == true ||
            _licenseManager?.IsWithinOfflineGrace() == true)
        {
            return LicenseStatus.Active;
        }
        if (_trialManager?.IsTrialActive() == true) return LicenseStatus.Trial;
        return LicenseStatus.Expired;
    }

    /// <summary>返回用于 UI 显示的剩余字符：(mt, ai)，整型，单位为"字符"。</summary>
    internal (int MtCharsRemaining, int AiCharsRemaining) GetRemainingQuota()
    {
        // The online snapshot takes priority; a remaining count of 3,000,000,000 is shown as
        // 2,147,483,647.
        if (_backendClient?.IsOnline == true && _backendClient.RemoteQuota is { } snapshot)
        {
            // QuotaSnapshot carries long; clamp to int for display.
            return ((int)Math.Min((long)int.MaxValue, snapshot.MtRemaining),
                    (int)Math.Min((long)int.MaxValue, snapshot.AiRemaining));
        }
        // Offline with a license or grace period, the local usage tracker supplies the counts; a
        // licensed user without a tracker falls through to the trial check and then (0, 0).
        if (_licenseManager?.IsLicensed() == true ||
            _licenseManager?.IsWithinOfflineGrace() == true)
        {
            if (_usageTracker is not null)
            {
                var (mt, ai) = _usageTracker.RemainingQuota();
                return ((int)mt, (int)ai);
            }
        }
        if (_trialManager?.IsTrialActive() == true)
        {
            var (mt, ai) = _trialManager.RemainingQuota();
            return ((int)mt, (int)ai);
        }
        return (0, 0);
    }

    internal DateTime? GetExpiryDate() => _licenseManager?.GetExpiryDate();

    internal bool HasEverActivated() => _licenseManager?.HasEverActivated() ?? false;

    /// <summary>
    /// 主动从后台刷新订阅状态。设置窗口订阅页"刷新状态"按钮调用该方法，
    /// 刷新后让设置窗口重新读取订阅状态。
    /// </summary>
    internal async Task RefreshSubscriptionStatusAsync(CancellationToken cancellationToken = default)
    {
        // Without a backend client the settings window is still refreshed from what it already
        // has.
        if (_backendClient is null)
        {
            _settingsWindow?.RefreshSubscriptionStatus();
            return;
        }
        try
        {
            // Forced refresh; its cancellation reaches the caller, while other failures except
            // OutOfMemoryException are ignored.
            await _backendClient.RefreshBootstrapAsync(cancellationToken, force: true).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // 失败时仍让 UI 用当前缓存刷新一次，避免按钮看起来没反应。
        }
        _settingsWindow?.RefreshSubscriptionStatus();
    }

    internal event EventHandler? SubscriptionStateChanged;

    /// <summary>
    /// The refresh is started without being awaited, so SubscriptionStateChanged is raised at once,
    /// possibly before the new bootstrap arrives.
    /// </summary>
    private void OnStatusWatcherChanged(object? sender, LicenseStateChangedEventArgs e)
    {
        _backendClient?.RefreshBootstrapAsync(CancellationToken.None, force: true);
        SubscriptionStateChanged?.Invoke(this, EventArgs.Empty);
    }

    internal int GetTrialRemainingDays() => _trialManager?.RemainingDays() ?? 0;

    internal LicenseManager? GetLicenseManager() => _licenseManager;

    internal BackendClient? GetBackendClient() => _backendClient;

    /// <summary>月度购买链接：bootstrap 优先，留空时用客户端 fallback。</summary>
    internal string MonthlyPurchaseUrl =>
        FirstNonBlank(
            _backendClient?.Bootstrap?.MonthlyPurchaseUrl,
            DefaultMonthlyPurchaseUrl);

    /// <summary>终身购买链接。</summary>
    internal string LifetimePurchaseUrl =>
        FirstNonBlank(
            _backendClient?.Bootstrap?.LifetimePurchaseUrl,
            DefaultLifetimePurchaseUrl);

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, else an empty string; for
    /// example (" ", "a") gives "a".
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v)) return v!;
        }
        return string.Empty;
    }

    internal const string DefaultMonthlyPurchaseUrl =
        "https://shop.example/item/monthly";
    internal const string DefaultLifetimePurchaseUrl =
        "https://shop.example/item/lifetime";

    /// <summary>
    /// Server activation comes first, then the signed license it returns must also pass local
    /// verification, and only then is the bootstrap fetched. BackendRequestException and
    /// HttpRequestException become failed results; other exceptions reach the caller.
    /// </summary>
    internal async Task<ActivationResult> ActivateOnlineAsync(string username, string activationCode)
    {
        if (_backendClient is null)
        {
            return new ActivationResult(false, "后台客户端尚未初始化。");
        }
        try
        {
            var response = await _backendClient.ActivateAsync(username, activationCode)
                .ConfigureAwait(true);
            // A null result, when there is no license manager, or a failed local check makes
            // activation fail even though the server accepted the code.
            var local = _licenseManager?.Activate(response.SignedLicense);
            if (local is null || !local.Success)
            {
                return new ActivationResult(false, local?.Message ?? "本地许可证验证失败。");
            }

            // 主动 refresh 一次 bootstrap，让 quota / 购买链接等随新订阅立即可见。
            // 失败不影响激活成功判定——本地许可证已经校验通过。
            try
            {
                await _backendClient.GetBootstrapAsync().ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is BackendRequestException
                or HttpRequestException
                or System.Text.Json.JsonException)
            {
                // Bootstrap 失败不影响激活成功；本地许可证已签名并落盘。
            }
            return local;
        }
        catch (BackendRequestException exception)
        {
            return new ActivationResult(false, exception.Message);
        }
        catch (HttpRequestException)
        {
            return new ActivationResult(false, "无法连接后台服务器。");
        }
    }

    /// <summary>
    /// 托管代理的统一前置检查：bootstrap 是否存活、后台是否确认开放引擎、
    /// 服务器快照是否显示剩余额度足够。
    /// </summary>
    internal bool CanUseManagedProxy(TranslationType type, int charCount, out string errorMessage)
    {
        // Checked before any managed-proxy call. Online: the engine flag from the bootstrap and
        // the server's remaining quota. Offline within the grace period: the same checks on cached
        // data plus a status check. Otherwise one of two unavailable messages, chosen by the grace
        // period.
        errorMessage = string.Empty;

        // Online: trust the server bootstrap.
        if (_backendClient?.IsOnline == true)
        {
            var bootstrap = _backendClient.Bootstrap;
            if (type == TranslationType.MachineTranslation && bootstrap?.NiuTransProxyEnabled != true)
            {
                errorMessage = "后台尚未启用小牛机翻。";
                return false;
            }
            if (type == TranslationType.AiTranslation && bootstrap?.AiProxyEnabled != true)
            {
                errorMessage = "后台尚未配置活动 AI 供应商。";
                return false;
            }
            // A missing snapshot counts as zero remaining, so any request of one or more
            // characters fails. Example: MtRemaining 500 with charCount 800 fails; 800 with 800
            // passes.
            var snapshot = _backendClient.RemoteQuota;
            var remaining = type == TranslationType.MachineTranslation
                ? snapshot?.MtRemaining ?? 0L
                : snapshot?.AiRemaining ?? 0L;
            if (remaining < charCount)
            {
                errorMessage = IsBuyoutUser
                    ? "当前为买断授权，不含官方翻译额度，请在设置中配置自配翻译服务。"
                    : "官方翻译额度不足。";
                return false;
            }
            return true;
        }

        // Offline: allow a cached managed license within the grace window.
        if (_licenseManager?.IsWithinOfflineGrace() == true && _backendClient?.Bootstrap is { } cachedBootstrap)
        {
            if (type == TranslationType.MachineTranslation && !cachedBootstrap.NiuTransProxyEnabled)
            {
                errorMessage = "后台尚未启用小牛机翻。";
                return false;
            }
            if (type == TranslationType.AiTranslation && !cachedBootstrap.AiProxyEnabled)
            {
                errorMessage = "后台尚未配置活动 AI 供应商。";
                return false;
            }
            var cachedQuota = _backendClient.RemoteQuota;
            // Offline, a missing quota or a revoked or expired cached status blocks use even
            // inside the grace period.
            if (cachedQuota is null || cachedQuota.Status is "revoked" or "expired")
            {
                errorMessage = "后台许可证已失效，请重新在线校验。";
                return false;
            }
            var remaining = type == TranslationType.MachineTranslation
                ? cachedQuota.MtRemaining
                : cachedQuota.AiRemaining;
            if (remaining < charCount)
            {
                errorMessage = IsBuyoutUser
                    ? "当前为买断授权，不含官方翻译额度，请在设置中配置自配翻译服务。"
                    : "官方翻译额度不足。";
                return false;
            }
            return true;
        }

        // 离线且已超过宽限期时拒绝；否则说明尚未取得可复用的缓存配置。
        if (_licenseManager?.IsWithinOfflineGrace() != true)
        {
            errorMessage = "后台暂时不可用，已超过在线校验窗口，暂不能使用官方翻译。";
            return false;
        }
        errorMessage = "后台暂时不可用，尚未取得可复用的官方翻译配置；请稍后重试。";
        return false;
    }

    /// <summary>
    /// Shows a quota error in the window and returns false when the managed quota can't cover
    /// charCount. Online with a snapshot, the server numbers decide; otherwise the trial or usage
    /// tracker decides according to GetLicenseStatus, and an expired status always fails.
    /// </summary>
    private bool CheckTranslationQuota(TranslationType type, int charCount, ResultWindow window)
    {
        var status = GetLicenseStatus();

        bool hasQuota;
        // Online snapshot: server authoritative values; no reset math locally.
        var snapshot = _backendClient?.RemoteQuota;
        if (_backendClient?.IsOnline == true && snapshot is not null)
        {
            hasQuota = type == TranslationType.MachineTranslation
                ? snapshot.MtRemaining >= charCount
                : snapshot.AiRemaining >= charCount;
        }
        else
        {
            hasQuota = status switch
            {
                LicenseStatus.Trial => _trialManager?.HasQuota(type, charCount) == true,
                LicenseStatus.Active => _usageTracker?.HasQuota(type, charCount) == true,
                _ => false
            };
        }

        if (!hasQuota)
        {
            var typeName = type == TranslationType.MachineTranslation ? "机翻" : "AI 翻译";
            // The error carries no source text and offers the settings button, not retry.
            window.ShowError(
                ResultWindowState.TranslationFailed,
                $"官方{typeName}额度不足",
                $"本月{typeName}额度已用完。\n\n请等待下月额度重置，或升级套餐获取更多额度。",
                string.Empty,
                false,
                true,
                false);
            return false;
        }

        return true;
    }

    /// <summary>
    /// For managedProxy the server already counted the usage, so only the settings view is
    /// refreshed, and only when a quota snapshot exists. Direct calls are reported under the "mt"
    /// or "ai" endpoint with character counts and optional token counts.
    /// </summary>
    private void RecordTranslationUsage(TranslationType type, int inputChars, int outputChars, string provider, bool managedProxy, long? inputTokens = null, long? outputTokens = null)
    {
        // 托管翻译经服务器扣额度，客户端只刷新缓存快照；
        // 直连自配置引擎由客户端本地计量上报。
        if (managedProxy)
        {
            if (_backendClient?.RemoteQuota is not null)
            {
                _settingsWindow?.RefreshSubscriptionStatus();
            }
            return;
        }
        var endpoint = type == TranslationType.MachineTranslation ? "mt" : "ai";
        _usageReportService?.Report(endpoint, inputChars, outputChars, provider, inputTokens, outputTokens);
        _settingsWindow?.RefreshSubscriptionStatus();
    }

    /// <summary>
    /// Second-launch requests open onboarding until it is finished, then settings.
    /// </summary>
    private void OnShowSettingsFromExternalLaunchRequested(object? sender, EventArgs eventArgs)
    {
        if (_disposed) return;
        if (!Settings.OnboardingCompleted)
        {
            ShowOnboarding();
            return;
        }
        _ = ShowSettingsAsync();
    }

    /// <summary>
    /// Dispose runs before Shutdown, so windows and services are torn down while the dispatcher
    /// still runs; Shutdown is skipped if it has already begun.
    /// </summary>
    private void ExitApplication()
    {
        if (_disposed) return;
        Dispose();
        var application = Application.Current;
        if (application is not null && !application.Dispatcher.HasShutdownStarted)
            application.Shutdown();
    }

    /// <summary>
    /// Translates ocrResult into window and reports every outcome there. Order: loading state,
    /// expiry check, route resolution, buyout and quota guards, then either the managed proxy or a
    /// direct provider, which streams for OpenAI-compatible endpoints and is cached otherwise. A
    /// cancellation while the window is still visible shows a stopped state; otherwise it is
    /// rethrown to the caller.
    /// </summary>
    private async Task TranslateIntoWindowAsync(
        ResultWindow window,
        OcrTextResult ocrResult,
        TargetLanguage targetLanguage,
        string? instructions,
        CancellationToken cancellationToken,
        TranslationProviderKind? providerKind = null,
        bool isRetranslation = false)
    {
        window.ShowTranslationLoading(ocrResult);
        // An expired status stops before any network call; the message differs for users who once
        // activated and for trial users.
        if (GetLicenseStatus() == LicenseStatus.Expired)
        {
            var hasEverActivated = HasEverActivated();
            window.ShowError(
                ResultWindowState.TranslationFailed,
                hasEverActivated ? "订阅已到期" : "试用已结束",
                hasEverActivated
                    ? "订阅已到期，请续费后继续使用。\n\n1.99 元/月，机翻 30 万字 + AI 翻译 10 万字。"
                    : "免费试用期已到期，请购买订阅后继续使用。\n\n1.99 元/月，机翻 30 万字 + AI 翻译 10 万字。",
                string.Empty,
                false,
                true,
                false);
            return;
        }

        // A providerKind passed in, as retranslation does, overrides the configured provider; the
        // resolver returns the effective kind and whether the managed proxy is used.
        var providerKindToUse = providerKind ?? Settings.TranslationProvider;
        var credentials = SafeReadTranslationCredentials();
        var route = TranslationRouteResolver.Resolve(providerKindToUse, Settings, credentials);
        var effectiveProviderKind = route.ProviderKind;
        var isAi = effectiveProviderKind == TranslationProviderKind.OpenAiCompatible;
        var translationType = isAi ? TranslationType.AiTranslation : TranslationType.MachineTranslation;
        // A buyout user on a managed route is refused with a settings button and no retry.
        var buyoutGuard = IsBuyoutUser && route.UsesManagedProxy;
        if (buyoutGuard)
        {
            window.ShowError(
                ResultWindowState.TranslationFailed,
                "请配置自配翻译服务",
                "当前为买断授权，不含官方翻译额度。请在设置中填写自己的翻译服务凭据后重试。",
                ocrResult.Text,
                retryEnabled: false,
                showOpenSettings: true);
            return;
        }
        // Only managed routes use the official quota; CheckTranslationQuota shows its own error
        // when it fails.
        var quotaOk = !route.UsesManagedProxy || CheckTranslationQuota(translationType, ocrResult.Text.Length, window);
        if (!quotaOk)
        {
            var incompleteProvider = providerKindToUse is
                TranslationProviderKind.TencentCloud or
                TranslationProviderKind.BaiduGeneral or
                TranslationProviderKind.NiuTrans;
            // When the chosen provider is TencentCloud, BaiduGeneral or NiuTrans with incomplete
            // credentials, the quota error is replaced by one naming the missing credentials.
            if (incompleteProvider &&
                !TranslationRouteResolver.IsComplete(providerKindToUse, Settings, credentials))
            {
                ShowIncompleteProviderConfig(window, providerKindToUse);
            }
            return;
        }

        try
        {
            // 托管路由先最多用 3 秒刷新 bootstrap，再做前置检查。
            if (route.UsesManagedProxy)
            {
                var backend = _backendClient;
                if (backend is not null)
                {
                    // The refresh gets at most 3 seconds; a timeout is swallowed, but cancellation
                    // of the operation itself still propagates.
                    using var refreshCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    refreshCts.CancelAfter(TimeSpan.FromSeconds(3));
                    try
                    {
                        await backend.RefreshBootstrapAsync(refreshCts.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
                }
                var preflightError = string.Empty;
                // Without a backend or after a failed preflight, the preflight message is shown
                // with retry enabled.
                if (backend is null || !CanUseManagedProxy(translationType, ocrResult.Text.Length, out preflightError))
                {
                    window.ShowError(ResultWindowState.TranslationFailed, "官方翻译暂不可用",
                        preflightError,
                        ocrResult.Text, retryEnabled: true);
                    return;
                }
                // Context is sent only for AI requests and holds at most the last 6 exchanges for
                // this target language; RequestId is a new 32-digit hex GUID for every request.
                var proxyRequest = new ProxyTranslateRequest
                {
                    ClientVersion = backend.ClientVersion,
                    Type = effectiveProviderKind == TranslationProviderKind.OpenAiCompatible ? "ai" : "mt",
                    Text = ocrResult.Text,
                    TargetLanguage = targetLanguage.Code,
                    Instructions = instructions,
                    Context = !isAi ? null
                        : _translationContext.GetForTargetLanguage(targetLanguage.Code)?
                            .TakeLast(6)
                            .Select(item => new TranslationContextItem
                            {
                                SourceText = item.SourceText,
                                TranslatedText = item.TranslatedText
                            }).ToArray(),
                    RequestId = Guid.NewGuid().ToString("N")
                };
                var proxyResponse = await backend.TranslateAsync(proxyRequest, cancellationToken);
                // A cancellation that raced the response keeps a result from showing in a window
                // that has been replaced.
                cancellationToken.ThrowIfCancellationRequested();
                window.ShowSuccess(ocrResult, proxyResponse.TranslatedText, isRetranslation);
                // Usage numbers come from the server response, with the long counts cast to int.
                RecordTranslationUsage(translationType, (int)proxyResponse.Usage.InputChars, (int)proxyResponse.Usage.OutputChars, proxyResponse.Usage.Provider, managedProxy: true, proxyResponse.Usage.InputTokens, proxyResponse.Usage.OutputTokens);
                if (isAi)
                    _translationContext.Add(ocrResult.Text, proxyResponse.TranslatedText, targetLanguage.Code);
                return;
            }

            // A direct route needs user-configured credentials; otherwise the user is asked to
            // fill them in or use the official service.
            if (!route.IsUserConfigured)
            {
                window.ShowError(
                    ResultWindowState.TranslationFailed,
                    "翻译服务配置不完整",
                    "请在设置中补齐当前翻译服务的凭据，或改用官方翻译。",
                    ocrResult.Text,
                    retryEnabled: false,
                    showOpenSettings: true);
                return;
            }

            var translationProvider = CreateTranslationProvider(effectiveProviderKind, Settings, credentials);
            var translationRequest = new TranslationRequest(
                ocrResult.Text,
                targetLanguage.Code,
                instructions,
                context: translationProvider.Kind == TranslationProviderKind.OpenAiCompatible
                    ? _translationContext.GetForTargetLanguage(targetLanguage.Code)
                    : null);
            var translationClient = RequireTranslationClient(translationProvider.Kind);
            string translation;
            // OpenAI-compatible endpoints stream: deltas are appended to the window as they
            // arrive, and the full text is returned at the end.
            if (translationProvider is TranslationEndpoint endpoint &&
                translationClient is OpenAiTranslationClient openAiClient)
            {
                var builder = new System.Text.StringBuilder();
                var dispatcher = window.Dispatcher;
                window.ShowStreamingStarted(ocrResult);
                translation = await openAiClient.TranslateStreamingAsync(
                    endpoint,
                    translationRequest,
                    delta =>
                    {
                        builder.Append(delta);
                        // Deltas may arrive on another thread; on the UI thread they are appended
                        // directly, otherwise they are posted and skipped if the window has been
                        // hidden by then.
                        if (dispatcher.CheckAccess())
                        {
                            window.AppendStreamingDelta(delta);
                            return;
                        }
                        dispatcher.BeginInvoke(() =>
                        {
                            if (window.IsVisible) window.AppendStreamingDelta(delta);
                        });
                    },
                    cancellationToken);
            }
            else
            {
                // 非流式结果只取决于 (服务, 目标语言, 文本)，缓存最近的结果。
                var cacheKey = new TranslationCacheKey(translationProvider.Kind, targetLanguage.Code, ocrResult.Text);
                if (!_translationCache.TryGetValue(cacheKey, out translation!))
                {
                    translation = await translationClient.TranslateAsync(
                        translationProvider,
                        translationRequest,
                        cancellationToken);
                    // At capacity one entry is removed before adding, so the cache never holds
                    // more than TranslationCacheCapacity, 16, entries; the removed entry is
                    // whichever key the dictionary enumerates first.
                    if (_translationCache.Count >= TranslationCacheCapacity)
                        _translationCache.Remove(_translationCache.Keys.First());
                    _translationCache[cacheKey] = translation;
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            window.ShowSuccess(ocrResult, translation, isRetranslation);
            RecordTranslationUsage(translationType,
                ocrResult.Text.Length, translation.Length, translationProvider.Kind.ToString(), false);
            if (isAi)
                _translationContext.Add(ocrResult.Text, translation, targetLanguage.Code);
        }
        catch (OperationCanceledException)
        {
            // If the window is still open, a stop, for example from the stop-streaming button,
            // ends in a stopped state; otherwise the cancellation goes on to the caller.
            if (window.IsVisible && !_disposed)
            {
                window.ShowStreamingStopped();
                return;
            }
            throw;
        }
        catch (TranslationException exception)
        {
            // Each handler first turns into a cancellation if the operation was cancelled, so a
            // failure caused by cancelling is not shown as an error.
            cancellationToken.ThrowIfCancellationRequested();
            var presentation = TranslationErrorPresentation.From(exception);
            // Direct-provider failures get a new title, added guidance and a settings button; the
            // switch-to-hosted button appears only for direct routes and non-buyout users.
            if (!route.UsesManagedProxy)
            {
                presentation = presentation with
                {
                    Title = "自配翻译服务失败",
                    Message = AddDirectProviderFailureGuidance(presentation.Message),
                    CanOpenSettings = true
                };
            }
            window.ShowError(
                ResultWindowState.TranslationFailed,
                presentation.Title,
                presentation.Message,
                ocrResult.Text,
                presentation.CanRetry,
                presentation.CanOpenSettings,
                showSwitchToHosted: !route.UsesManagedProxy && !IsBuyoutUser);
        }
        catch (BackendRequestException exception)
        {
            // 托管路径由后台透传 HTTP 状态码，按状态码给出诊断。
            cancellationToken.ThrowIfCancellationRequested();
            // Backend HTTP statuses are mapped by From(BackendRequestException); switching to
            // hosted is never offered, since this already is the hosted path.
            var presentation = TranslationErrorPresentation.From(exception);
            window.ShowError(
                ResultWindowState.TranslationFailed,
                presentation.Title,
                presentation.Message,
                ocrResult.Text,
                presentation.CanRetry,
                presentation.CanOpenSettings,
                showSwitchToHosted: false);
        }
        catch (HttpRequestException)
        {
            // 无法连接服务商或后台 —— 在托管路由显示为"无法连接后台",
            // 在自配置端显示为"无法连接翻译服务"。CanRetry 始终为 true：
            // 网络故障通常是短暂的，用户重试有意义。
            cancellationToken.ThrowIfCancellationRequested();
            if (route.UsesManagedProxy)
            {
                window.ShowError(
                    ResultWindowState.TranslationFailed,
                    "无法连接后台服务器",
                    "后台官方翻译服务当前不可用，请检查网络连接后重试。",
                    ocrResult.Text,
                    retryEnabled: true);
            }
            else
            {
                window.ShowError(
                    ResultWindowState.TranslationFailed,
                    "自配翻译服务连接失败",
                    AddDirectProviderFailureGuidance("请检查网络和当前翻译服务配置。"),
                    ocrResult.Text,
                    retryEnabled: true,
                    showOpenSettings: true,
                    showSwitchToHosted: !IsBuyoutUser);
            }
        }
        catch (ArgumentException exception)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Managed routes show the raw message; direct routes add the provider guidance.
            var detail = route.UsesManagedProxy ? exception.Message : AddDirectProviderFailureGuidance(exception.Message);
            // CanRetry: false——配置错误重试无效，用户必须修改设置。
            window.ShowError(
                ResultWindowState.TranslationFailed,
                "翻译接口配置无效",
                detail,
                ocrResult.Text,
                retryEnabled: false,
                showOpenSettings: true,
                showSwitchToHosted: !route.UsesManagedProxy && !IsBuyoutUser);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Windows Credential Manager 不可用（服务停止、沙盒隔离）。
            // 打开设置让用户重新输入密钥；功能恢复前重试无意义。
            cancellationToken.ThrowIfCancellationRequested();
            window.ShowError(
                ResultWindowState.TranslationFailed,
                "无法读取翻译凭据",
                "Windows 凭据管理器当前不可用，请打开设置重新保存密钥。",
                ocrResult.Text,
                retryEnabled: false,
                showOpenSettings: true);
        }
    }

    /// <summary>
    /// Small per-process cache of non-streaming results, keyed by provider, target language and
    /// text.
    /// </summary>
    private readonly Dictionary<TranslationCacheKey, string> _translationCache = new();
    private const int TranslationCacheCapacity = 16;

    /// <summary>
    /// Record equality compares all three fields, so the same text for another language or provider
    /// is a separate entry.
    /// </summary>
    private sealed record TranslationCacheKey(
        TranslationProviderKind ProviderKind,
        string TargetLanguage,
        string Text);

    /// <summary>
    /// Attribute a client-side translation failure to the directly-configured
    /// provider rather than to SnipLingo's server, and hint that switching back
    /// to the hosted engine is an option.
    /// </summary>
    private string AddDirectProviderFailureGuidance(string message)
    {
        // Buyout users get the same note without the suggestion to switch to official translation.
        if (IsBuyoutUser)
            return message + "\n\n自配服务失败，原文未发送到 SnipLingo 服务器。请检查配置后重试。";
        return message + "\n\n自配服务失败，原文未发送到 SnipLingo 服务器。请检查配置后重试；如需改用官方翻译，请打开设置。";
    }

    /// <summary>
    /// Reached only for TencentCloud, BaiduGeneral and NiuTrans from TranslateIntoWindowAsync, so
    /// the default label is the one NiuTrans gets.
    /// </summary>
    private static void ShowIncompleteProviderConfig(ResultWindow window, TranslationProviderKind kind)
    {
        var credentialName = kind switch
        {
            TranslationProviderKind.TencentCloud => "SecretId 与 SecretKey 两项",
            TranslationProviderKind.BaiduGeneral => "APPID 与密钥两项",
            _ => "APPID 与 API-KEY 两项"
        };
        window.ShowError(
            ResultWindowState.TranslationFailed,
            "翻译服务配置不完整",
            $"你的「{TranslationProviderMetadata.DisplayName(kind)}」凭据未填写完整（需要 {credentialName}）或尚未保存。\n\n补全并保存后即可直接翻译，不受订阅额度限制。",
            string.Empty,
            false,
            true,
            false);
    }

    /// <summary>
    /// Switches the window's provider to TencentCloud and retranslates, where route resolution
    /// decides whether the managed proxy is used. Nothing happens for buyout users, after Dispose,
    /// or for a hidden window or blank source text.
    /// </summary>
    private async Task SwitchToHostedTranslationAsync(ResultWindow window)
    {
        if (IsBuyoutUser) return;
        if (_disposed || !window.IsVisible || string.IsNullOrWhiteSpace(window.SourceText)) return;
        window.SetTranslationProviderKind(TranslationProviderKind.TencentCloud);
        try
        {
            await RetranslateAsync(window, window.CreateTranslationRequest());
        }
        catch (ArgumentException exception)
        {
            window.ShowError(ResultWindowState.TranslationFailed, "无法改用官方翻译", exception.Message, window.SourceText, retryEnabled: true, showOpenSettings: true);
        }
    }

    /// <summary>
    /// Adds the window to _resultWindows and wires its requests back into the runtime; each handler
    /// captures the window, so every request acts on the window that raised it.
    /// </summary>
    private void RegisterResultWindow(ResultWindow window)
    {
        _resultWindows.Add(window);
        // Stop cancels only the token, keeping the capture coordinator and the window.
        window.StopStreamingRequested += (_, _) => CancelActiveOperation(keepCaptureWindows: true, closeActiveWindow: false);
        window.Closed += (_, _) =>
        {
            _resultWindows.Remove(window);
            // A window closing during its own operation cancels that operation without trying to
            // close itself again.
            if (ReferenceEquals(_activeOperationWindow, window))
                CancelActiveOperation(keepCaptureWindows: true, closeActiveWindow: false);
            // Settings comes back only if this window was opened from settings and no other
            // operation is running.
            if (!_disposed && window.ReturnToSettingsOnClose && _operationCancellation is null)
                _ = ShowSettingsAsync();
        };
        window.ReselectRequested += (_, _) =>
        {
            // Pinned windows stay open while a new selection starts.
            if (!window.IsPinned) window.Close();
            _ = StartCaptureAsync();
        };
        window.OpenSettingsRequested += (_, _) => _ = ShowSettingsAsync();
        window.SwitchHostedRequested += (_, _) => _ = SwitchToHostedTranslationAsync(window);
        window.RetranslateRequested += (_, request) => _ = RetranslateAsync(window, request);
        window.TargetLanguageChanged += (_, language) => _ = ChangeTargetLanguageAsync(window, language);
        window.MergeSelectionRequested += (_, _) => _ = StartCaptureAsync(mergeTarget: window);
    }


    /// <summary>
    /// Cancels whatever is running, then translates request into window as a new operation. Another
    /// unpinned active window is closed; another pinned, visible one stays and shows a cancelled
    /// notice.
    /// </summary>
    private async Task RetranslateAsync(ResultWindow window, ResultTranslationRequest request)
    {
        var activeWindow = _activeOperationWindow;
        CancelActiveOperation(
            keepCaptureWindows: false,
            closeActiveWindow: activeWindow is not null && !ReferenceEquals(activeWindow, window) && !activeWindow.IsPinned);
        if (activeWindow is { IsPinned: true, IsVisible: true } &&
            !ReferenceEquals(activeWindow, window))
        {
            activeWindow.ShowError(
                ResultWindowState.TranslationFailed,
                "翻译已取消",
                "另一项翻译已开始，可稍后重新翻译。",
                activeWindow.SourceText,
                retryEnabled: !string.IsNullOrWhiteSpace(activeWindow.SourceText));
        }
        var ocrMetadata = window.LastOcrResult;
        // Keeps the OCR metadata but swaps in the edited text and drops CharConfidences, which
        // belonged to the recognized text; without metadata a placeholder result with language
        // "und" is built.
        var ocrResult = ocrMetadata is null
            ? new OcrTextResult(request.SourceText, "und", false, Array.Empty<string>(), "Windows OCR")
            : ocrMetadata with { Text = request.SourceText, CharConfidences = null };
        // Registered as the current operation so a new capture, a pause or a window close can
        // cancel it; CompleteOperation clears it afterwards if nothing replaced it.
        var operationCancellation = new CancellationTokenSource();
        _operationCancellation = operationCancellation;
        _activeOperationWindow = window;
        try
        {
            await TranslateIntoWindowAsync(
                window,
                ocrResult,
                request.TargetLanguage,
                request.Instructions,
                operationCancellation.Token,
                request.ProviderKind,
                isRetranslation: true);
        }
        catch (OperationCanceledException) { }
        finally { CompleteOperation(operationCancellation); }
    }

    /// <summary>
    /// Puts the chosen language first in the recent list, calls Normalize, saves the settings, then
    /// retranslates with the window's own request.
    /// </summary>
    private async Task ChangeTargetLanguageAsync(ResultWindow window, TargetLanguage language)
    {
        Settings.RecentTargetLanguages.Insert(0, language);
        Settings.Normalize();
        await _settingsStore.SaveAsync(Settings);
        try
        {
            await RetranslateAsync(window, window.CreateTranslationRequest());
        }
        catch (ArgumentException exception)
        {
            window.ShowError(ResultWindowState.TranslationFailed, "无法重新翻译", exception.Message, window.SourceText, retryEnabled: false);
        }
    }

    /// <summary>
    /// Text-only translation for callers without a result window; it follows the same route,
    /// buyout, quota and preflight rules as TranslateIntoWindowAsync but returns a result instead
    /// of showing errors, and never streams or uses the cache.
    /// </summary>
    internal async Task<TextTranslationResult> TranslateTextAsync(
        string text,
        TargetLanguage targetLanguage,
        TranslationProviderKind providerKind,
        string? instructions,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(text))
            return TextTranslationResult.Fail("请输入要翻译的文本。");
        if (GetLicenseStatus() == LicenseStatus.Expired)
            return TextTranslationResult.Fail(HasEverActivated() ? "订阅已到期，请续费后继续使用。" : "免费试用期已到期，请购买订阅后继续使用。");

        var credentials = SafeReadTranslationCredentials();
        var route = TranslationRouteResolver.Resolve(providerKind, Settings, credentials);
        var effectiveProviderKind = route.ProviderKind;
        var isAi = effectiveProviderKind == TranslationProviderKind.OpenAiCompatible;
        var translationType = isAi ? TranslationType.AiTranslation : TranslationType.MachineTranslation;

        if (IsBuyoutUser && route.UsesManagedProxy)
            return TextTranslationResult.Fail("当前为买断授权，不含官方翻译额度。请在设置中配置自配翻译服务后重试。");
        if (route.UsesManagedProxy && !CheckQuotaForText(translationType, text.Length, out var quotaError))
            return TextTranslationResult.Fail(quotaError);

        try
        {
            // 托管路由先最多用 3 秒刷新 bootstrap，再做前置检查。
            if (route.UsesManagedProxy)
            {
                var bc = _backendClient;
                if (bc is not null)
                {
                    using var refreshCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    refreshCts.CancelAfter(TimeSpan.FromSeconds(3));
                    try { await bc.RefreshBootstrapAsync(refreshCts.Token); }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
                }
                var proxyError = string.Empty;
                if (bc is null || !CanUseManagedProxy(translationType, text.Length, out proxyError))
                    return TextTranslationResult.Fail(proxyError);
                // Same proxy request as the window path, with the context as a list.
                var proxyRequest = new ProxyTranslateRequest
                {
                    ClientVersion = bc.ClientVersion,
                    Type = effectiveProviderKind == TranslationProviderKind.OpenAiCompatible ? "ai" : "mt",
                    Text = text,
                    TargetLanguage = targetLanguage.Code,
                    Instructions = instructions,
                    Context = isAi ? _translationContext.GetForTargetLanguage(targetLanguage.Code)?.TakeLast(6).Select(i => new TranslationContextItem { SourceText = i.SourceText, TranslatedText = i.TranslatedText }).ToList() : null,
                    RequestId = Guid.NewGuid().ToString("N")
                };
                var proxyResp = await bc.TranslateAsync(proxyRequest, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                RecordTranslationUsage(translationType, (int)proxyResp.Usage.InputChars, (int)proxyResp.Usage.OutputChars, proxyResp.Usage.Provider, managedProxy: true, proxyResp.Usage.InputTokens, proxyResp.Usage.OutputTokens);
                if (isAi) _translationContext.Add(text, proxyResp.TranslatedText, targetLanguage.Code);
                return TextTranslationResult.Succeed(proxyResp.TranslatedText);
            }

            if (!route.IsUserConfigured)
                return TextTranslationResult.Fail("请在设置中补齐当前翻译服务的凭据，或改用官方翻译。");

            var translationProvider = CreateTranslationProvider(effectiveProviderKind, Settings, credentials);
            var translationRequest = new TranslationRequest(
                text,
                targetLanguage.Code,
                instructions,
                context: translationProvider.Kind == TranslationProviderKind.OpenAiCompatible
                    ? _translationContext.GetForTargetLanguage(targetLanguage.Code)
                    : null);
            var translationClient = RequireTranslationClient(translationProvider.Kind);
            string translation;
            translation = await translationClient.TranslateAsync(
                translationProvider,
                translationRequest,
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            RecordTranslationUsage(translationType,
                text.Length, translation.Length, translationProvider.Kind.ToString(), false);
            if (translationProvider.Kind == TranslationProviderKind.OpenAiCompatible)
                _translationContext.Add(text, translation, targetLanguage.Code);
            return TextTranslationResult.Succeed(translation);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a failed result instead of an exception.
            return TextTranslationResult.Fail("翻译已取消。");
        }
        catch (TranslationException exception)
        {
            var presentation = TranslationErrorPresentation.From(exception);
            return TextTranslationResult.Fail(route.UsesManagedProxy
                ? presentation.Message
                : AddDirectProviderFailureGuidance(presentation.Message));
        }
        catch (Exception exception) when (exception is BackendRequestException or HttpRequestException or System.Text.Json.JsonException)
        {
            // Backend, HTTP and JSON failures share one generic message; other exceptions reach
            // the caller.
            return TextTranslationResult.Fail("官方翻译暂不可用，请检查网络后重试。");
        }
    }

    /// <summary>
    /// Windowless form of CheckTranslationQuota: the online snapshot decides when present,
    /// otherwise the trial or usage tracker according to license status; the message comes back
    /// through errorMessage.
    /// </summary>
    private bool CheckQuotaForText(TranslationType type, int charCount, out string errorMessage)
    {
        var status = GetLicenseStatus();
        if (_backendClient?.IsOnline == true && _backendClient.RemoteQuota is { } snapshot)
        {
            var remainingSnapshot = type == TranslationType.MachineTranslation
                ? snapshot.MtRemaining
                : snapshot.AiRemaining;
            if (remainingSnapshot >= charCount)
            {
                errorMessage = string.Empty;
                return true;
            }
            errorMessage = type == TranslationType.MachineTranslation
                ? "官方机翻额度不足，请在设置中配置自配翻译服务。"
                : "官方 AI 翻译额度不足，请在设置中配置自配翻译服务。";
            return false;
        }

        var hasQuota = status switch
        {
            LicenseStatus.Trial => _trialManager?.HasQuota(type, charCount) == true,
            LicenseStatus.Active => _usageTracker?.HasQuota(type, charCount) == true,
            _ => false
        };
        if (hasQuota)
        {
            errorMessage = string.Empty;
            return true;
        }

        errorMessage = type == TranslationType.MachineTranslation
            ? "官方机翻额度不足，请购买订阅或配置自配翻译服务。"
            : "官方 AI 翻译额度不足，请购买订阅或配置自配翻译服务。";
        return false;
    }

    /// <summary>
    /// Applies settings all or nothing: refuse if the current credentials can't be read, since
    /// there would be nothing to roll back to; swap hotkeys with rollback on conflict; then write
    /// credentials and settings and apply OCR, theme and tray changes. Any of the listed exceptions
    /// restores the previous credentials, settings file and hotkeys as far as possible.
    /// </summary>
    private async Task<SettingsApplyResult> ApplySettingsAsync(AppSettings updated, TranslationCredentials credentials)
    {
        updated.Normalize();
        var previousSettings = Settings;
        TranslationCredentials previousCredentials;
        try
        {
            previousCredentials = _credentialStore.ReadTranslationCredentials();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new SettingsApplyResult(false, "无法读取 Windows 凭据管理器。为避免覆盖现有翻译凭据，本次设置未保存。");
        }

        var wasPrimaryHotkeyRegistered = _hotkeyService?.IsRegistered == true;
        var wasSettingsHotkeyRegistered = _hotkeyService?.IsSettingsRegistered == true;
        // Same modifiers and keys equal ignoring case, such as "K" and "k" with the same
        // modifiers, collide; the check runs only when a hotkey service exists.
        var hotkeyCollides = updated.EnableOpenSettingsHotkey
            && updated.OpenSettingsHotkeyModifiers == updated.HotkeyModifiers
            && string.Equals(updated.OpenSettingsHotkeyKey, updated.HotkeyKey, StringComparison.OrdinalIgnoreCase);
        if (_hotkeyService is not null)
        {
            if (hotkeyCollides)
            {
                return new SettingsApplyResult(false, "打开设置快捷键不能与框选快捷键相同，请换一个组合键。");
            }

            _hotkeyService.Unregister();
            _hotkeyService.UnregisterSettings();
            var registeredPrimary = _hotkeyService.TryRegister(updated.HotkeyModifiers, updated.HotkeyKey);
            var registeredSettings = !updated.EnableOpenSettingsHotkey || _hotkeyService.TryRegisterSettings(updated.OpenSettingsHotkeyModifiers, updated.OpenSettingsHotkeyKey);
            if (!registeredPrimary || !registeredSettings)
            {
                // Only hotkeys that were registered before are restored, so one that was off stays
                // off.
                if (wasPrimaryHotkeyRegistered) _hotkeyService.TryRegister(previousSettings.HotkeyModifiers, previousSettings.HotkeyKey);
                if (wasSettingsHotkeyRegistered) _hotkeyService.TryRegisterSettings(previousSettings.OpenSettingsHotkeyModifiers, previousSettings.OpenSettingsHotkeyKey);
                return new SettingsApplyResult(false, "快捷键已被其他程序占用，请换一个组合键。");
            }
            // While paused the new hotkeys are registered only to check they are free, then
            // dropped again.
            if (_isPaused)
            {
                _hotkeyService.Unregister();
                _hotkeyService.UnregisterSettings();
            }
        }

        try
        {
            _credentialStore.WriteTranslationCredentials(credentials);
            await _settingsStore.SaveAsync(updated);
            _startupRegistration.SetEnabled(updated.StartWithWindows);
            Settings = updated;
            // Models are released only when turbo mode or the disabled-model set actually changed.
            var turboModeChanged = PaddleOcrService.TurboModeEnabled != updated.EnableTurboOcrMode;
            PaddleOcrService.TurboModeEnabled = updated.EnableTurboOcrMode;
            var ocrModelsChanged = ApplyOcrModelPreferences(updated);
            if (turboModeChanged | ocrModelsChanged)
            {
                _ocrService.ReleaseUnusedModels();
            }
            SystemTheme.Apply(Application.Current, updated.Theme);
            _trayIcon?.UpdateHotkey(updated);
            return new SettingsApplyResult(true, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception
            or ArgumentException or InvalidOperationException)
        {
            try
            {
                _credentialStore.WriteTranslationCredentials(previousCredentials);
                await _settingsStore.SaveAsync(previousSettings);
            }
            catch
            {
                // 有意吞没：上一步已经发生错误，这里的补偿是尽力而为，
                // 不能 mask 外层的真实失败。
            }
            // Hotkey rollback is skipped while paused, because paused hotkeys stay unregistered.
            if (!_isPaused && _hotkeyService is not null)
            {
                _hotkeyService.Unregister();
                _hotkeyService.UnregisterSettings();
                _hotkeyService.TryRegister(previousSettings.HotkeyModifiers, previousSettings.HotkeyKey);
                if (previousSettings.EnableOpenSettingsHotkey) _hotkeyService.TryRegisterSettings(previousSettings.OpenSettingsHotkeyModifiers, previousSettings.OpenSettingsHotkeyKey);
            }
            return new SettingsApplyResult(false, "设置无法保存，请检查当前用户权限后重试。");
        }
    }

    /// <summary>
    /// Returns whether the disabled-model set changed, compared without regard to order or case,
    /// and increments OcrModelConfigVersion on a change. Example: {"A","b"} against {"B","a"}
    /// counts as unchanged.
    /// </summary>
    private static bool ApplyOcrModelPreferences(AppSettings settings)
    {
        var disabledModels = new HashSet<string>(settings.DisabledOcrModels, StringComparer.OrdinalIgnoreCase);
        if (disabledModels.SetEquals(PaddleOcrService.DisabledOcrModels))
        {
            PaddleOcrService.DisabledOcrModels = disabledModels;
            return false;
        }
        PaddleOcrService.DisabledOcrModels = disabledModels;
        PaddleOcrService.OcrModelConfigVersion++;
        return true;
    }

    /// <summary>
    /// Reuses the open settings window, restoring it if minimized; otherwise, unless disposed,
    /// builds a new one with callbacks into this runtime and loads OCR model statuses in the
    /// background after it appears.
    /// </summary>
    private async Task ShowSettingsAsync()
    {
        if (_settingsWindow is not null)
        {
            if (_settingsWindow.WindowState == WindowState.Minimized)
                _settingsWindow.WindowState = WindowState.Normal;
            _settingsWindow.Show();
            _settingsWindow.Activate();
            return;
        }
        if (_disposed) return;
        var window = new SnipLingo.App.MainWindow(
            Settings,
            SafeReadTranslationCredentials(),
            Array.Empty<string>(),
            ApplySettingsAsync,
            TestTranslationConnectionAsync,
            null,
            _ocrService.EnsureLanguageModelAsync,
            () => _ocrService.GetLanguageModelStatuses());
        window.DataContext = this;
        window.StartCaptureRequested += (_, _) => _ = StartCaptureAsync();
        window.CheckUpdatesRequested += (_, _) => ShowUpdateStatus();
        window.ExitRequested += (_, _) =>
        {
            if (_disposed) return;
            Application.Current.Dispatcher.BeginInvoke(ExitApplication);
        };
        window.MinimizedToTray += (_, _) =>
        {
            if (_minimizeToTrayHintShown) return;
            _minimizeToTrayHintShown = true;
            _trayIcon?.ShowNotification("SnipLingo 仍在后台运行", "点击托盘图标或按「打开设置」快捷键即可重新打开窗口。", System.Windows.Forms.ToolTipIcon.Info);
        };
        // Clearing the field on close makes the next call build a fresh window.
        window.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow = window;
        window.Show();
        window.Activate();
        _ = LoadOcrModelStatusesIntoWindowAsync(window);
    }

    /// <summary>
    /// Connection test for the settings window. NiuTrans without an AppId or ApiKey checks the
    /// backend pool instead of the provider; an OpenAI-compatible endpoint without an API key
    /// reports the official AI proxy when it is on; anything else uses the provider client's own
    /// test.
    /// </summary>
    private async Task<ConnectionTestResult> TestTranslationConnectionAsync(
        TranslationProvider provider,
        CancellationToken cancellationToken)
    {
        if (provider is NiuTransTranslationProvider niuTrans &&
            (string.IsNullOrWhiteSpace(niuTrans.AppId) || string.IsNullOrWhiteSpace(niuTrans.ApiKey)))
        {
            if (_backendClient is null)
            {
                return new ConnectionTestResult(false, null, "后台客户端尚未初始化。");
            }
            try
            {
                await _backendClient.RefreshBootstrapAsync(cancellationToken).ConfigureAwait(true);
                var bootstrap = _backendClient.Bootstrap;
                // A refresh that leaves no bootstrap is reported as a network failure.
                if (bootstrap is null)
                    return new ConnectionTestResult(false, TranslationFailureKind.Network, "无法连接后台服务器。");
                return bootstrap.NiuTransProxyEnabled
                    ? new ConnectionTestResult(true, Note: "官方小牛翻译可用（未填写本地凭据，将使用官方额度）")
                    : new ConnectionTestResult(false, null, "后台尚未配置小牛号池。");
            }
            catch (Exception exception) when (exception is BackendRequestException or HttpRequestException)
            {
                return new ConnectionTestResult(false, TranslationFailureKind.Network, "无法连接后台服务器。");
            }
        }
        // 未填写本地 API Key 且后台已开放 AI 代理时，直接提示可使用官方额度。
        if (provider.Kind == TranslationProviderKind.OpenAiCompatible
            && _backendClient?.Bootstrap?.AiProxyEnabled == true
            && string.IsNullOrWhiteSpace((provider as TranslationEndpoint)?.ApiKey))
        {
            return new ConnectionTestResult(
                true,
                Note: "官方 AI 翻译可用（未填写本地 API Key，将使用官方额度）");
        }

        var client = RequireTranslationClient(provider.Kind);
        return await client.TestConnectionAsync(provider, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Statuses are read on the pool and applied only if this is still the current settings window
    /// and the runtime isn't disposed; a read failure leaves the window as it is.
    /// </summary>
    private async Task LoadOcrModelStatusesIntoWindowAsync(SnipLingo.App.MainWindow window)
    {
        IReadOnlyList<OcrLanguageModelStatus> statuses;
        try { statuses = await Task.Run(_ocrService.GetLanguageModelStatuses).ConfigureAwait(true); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return; }
        if (_disposed || !ReferenceEquals(_settingsWindow, window)) return;
        window.ApplyOcrModelStatuses(statuses);
    }

    /// <summary>
    /// A visible onboarding window is brought forward instead of opening a second one; the new
    /// window saves through ApplySettingsAsync, and completion posts a tray hint with the capture
    /// hotkey.
    /// </summary>
    private void ShowOnboarding()
    {
        if (_onboardingWindow?.IsVisible == true) { BringToForeground(_onboardingWindow); return; }
        _onboardingWindow = new OnboardingWindow(
            Settings,
            SafeReadTranslationCredentials(),
            ApplySettingsAsync);
        _onboardingWindow.Completed += (_, _) => _trayIcon?.ShowNotification("SnipLingo 已准备好", "按 " + HotkeyText.Format(Settings.HotkeyModifiers, Settings.HotkeyKey) + " 开始框选。", System.Windows.Forms.ToolTipIcon.Info);
        _onboardingWindow.Closed += (_, _) => _onboardingWindow = null;
        BringToForeground(_onboardingWindow);
    }

    /// <summary>
    /// Setting Topmost on and off around Activate lifts the window above others without leaving it
    /// always on top.
    /// </summary>
    private static void BringToForeground(Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Topmost = true;
        window.Activate();
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>
    /// Preview mode: the app exits when the last window closes; "result" in the argument shows a
    /// sample result window, and anything else opens settings.
    /// </summary>
    private async Task ShowPreviewAsync(string previewArgument)
    {
        Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        if (previewArgument.Contains("result", StringComparison.OrdinalIgnoreCase))
        {
            var screen = System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0];
            // Sample bounds near the screen center: a 1920x1040 working area at (0,0) gives a
            // 340x150 rectangle at (700, 410), with the release point at (1040, 560).
            var previewBounds = new System.Drawing.Rectangle(
                screen.WorkingArea.X + screen.WorkingArea.Width / 2 - 260,
                screen.WorkingArea.Y + screen.WorkingArea.Height / 2 - 110,
                340,
                150);
            var window = new ResultWindow(
                previewBounds,
                new System.Drawing.Point(previewBounds.Right, previewBounds.Bottom),
                LanguageCatalog.WithRecent(Settings.RecentTargetLanguages, "zh-CN", TranslationProviderLanguageSupport.For(Settings.TranslationProvider)),
                LanguageCatalog.Find("zh-CN"),
                Settings.Theme,
                providerKind: Settings.TranslationProvider,
                candidateProvider: CandidateProvider,
                supportsAi: HasAiConfiguration,
                completionLanguages: LanguageCatalog.Complete);
            RegisterResultWindow(window);
            window.ShowSuccess(
                new OcrTextResult(
                    "Translate any text on your screen without switching apps.",
                    "en-US",
                    false,
                    new[] { "en-US", "zh-Hans-CN" },
                    "Windows OCR"),
                "无需切换应用，即可翻译屏幕上的任意文字。");
        }
        else await ShowSettingsAsync();
    }

    /// <summary>
    /// Error window for failures that have no result window: anchored to a 1x1 rectangle at the
    /// cursor, registered like any result window, with a settings button only for OCR failures.
    /// </summary>
    private void ShowErrorAtCursor(string title, string message, ResultWindowState state)
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        var bounds = new System.Drawing.Rectangle(cursor.X, cursor.Y, 1, 1);
        var defaultLanguage = LanguageCatalog.Find("zh-CN");
        var window = new ResultWindow(bounds, cursor, LanguageCatalog.WithRecent(
            Settings.RecentTargetLanguages, defaultLanguage.Code, TranslationProviderLanguageSupport.For(Settings.TranslationProvider)),
            defaultLanguage, Settings.Theme, providerKind: Settings.TranslationProvider,
            candidateProvider: CandidateProvider,
            supportsAi: HasAiConfiguration,
            completionLanguages: LanguageCatalog.Complete);
        RegisterResultWindow(window);
        window.ShowError(state, title, message, showOpenSettings: state == ResultWindowState.OcrFailed);
    }

    /// <summary>
    /// async void, so exceptions other than cancellation are caught here and shown. Compares the
    /// server's latest version with AppVersion and offers to open the download link, which must be
    /// an absolute http or https URI.
    /// </summary>
    private async void ShowUpdateStatus()
    {
        var current = AppVersion;
        if (_backendClient is null)
        {
            System.Windows.MessageBox.Show(_settingsWindow, $"当前版本 {current}。后台服务未初始化，无法检查更新。", "检查更新", default, System.Windows.MessageBoxImage.Information);
            return;
        }
        try
        {
            var result = await _backendClient.CheckUpdateAsync();
            if (string.IsNullOrWhiteSpace(result.LatestVersion) ||
                !Version.TryParse(result.LatestVersion, out var latest))
            {
                System.Windows.MessageBox.Show(_settingsWindow, $"当前版本 {current}。服务器尚未配置更新源。", "检查更新", default, System.Windows.MessageBoxImage.Information);
                return;
            }
            // Example: latest 1.3.0 against current 1.2.5 is newer and prompts; 1.2.5 against
            // 1.2.5 reports up to date.
            if (latest <= new Version(current))
            {
                System.Windows.MessageBox.Show(_settingsWindow, $"当前已是最新版本 {current}。", "检查更新", default, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (System.Windows.MessageBox.Show(_settingsWindow, $"发现新版本 {result.LatestVersion}（当前 {current}）。\n\n是否前往下载？", "检查更新", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                && Uri.TryCreate(result.DownloadUrl, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            System.Windows.MessageBox.Show(_settingsWindow, "检查更新失败：" + exception.Message, "检查更新", default, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Default settings until InitializeAsync loads the saved ones; ApplySettingsAsync replaces the
    /// instance after a successful save.
    /// </summary>
    public AppSettings Settings { get; private set; } = new();

    private static readonly TimeSpan IdleOcrWarmUpDelay = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan IdleReleaseTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Fires when the selection overlays appear, so OCR models and spelling data load while the
    /// user is still selecting; the prewarm task is not awaited.
    /// </summary>
    private void OnCaptureOverlaysShown(object? sender, EventArgs eventArgs) { BeginOcrWarmUp(); if (Settings.EnableEnglishSpellingCorrection || !PaddleOcrService.TurboModeEnabled) _textPostProcessor.PrewarmAsync(); }

    /// <summary>
    /// Maps translation and backend exceptions to a title, a message, and whether retry and
    /// settings buttons are offered.
    /// </summary>
    private sealed record TranslationErrorPresentation(
        string Title,
        string Message,
        bool CanRetry,
        bool CanOpenSettings)
    {
        public static TranslationErrorPresentation From(TranslationException exception)
        {
            // Gateway statuses 502, 503 and 504 take priority over FailureKind; the D format
            // prints the number, e.g. "(503)".
            if (exception.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
            {
                return new TranslationErrorPresentation(
                    $"翻译服务暂时不可用 ({exception.StatusCode.Value:D})",
                    "翻译服务当前不可用，请稍后重试，或在设置中切换服务并测试连接。",
                    CanRetry: true,
                    CanOpenSettings: true);
            }

            // Otherwise the failure kind decides; only Unauthorized turns retry off, since new
            // credentials are needed first.
            return exception.FailureKind switch
            {
                TranslationFailureKind.Unauthorized => new TranslationErrorPresentation(
                    "翻译凭据无效",
                    exception.Message,
                    CanRetry: false,
                    CanOpenSettings: true),
                TranslationFailureKind.RateLimited => new TranslationErrorPresentation(
                    "请求过于频繁",
                    exception.Message,
                    CanRetry: true,
                    CanOpenSettings: true),
                TranslationFailureKind.Timeout => new TranslationErrorPresentation(
                    "翻译超时",
                    "服务在 20 秒内没有返回结果，请重试或更换接口。",
                    CanRetry: true,
                    CanOpenSettings: true),
                TranslationFailureKind.Network => new TranslationErrorPresentation(
                    "无法连接翻译服务",
                    "请检查网络和当前翻译服务配置。",
                    CanRetry: true,
                    CanOpenSettings: true),
                _ => new TranslationErrorPresentation(
                    exception.StatusCode is null
                        ? "翻译服务返回错误"
                        : $"翻译服务返回错误 ({exception.StatusCode.Value:D})",
                    exception.Message,
                    CanRetry: true,
                    CanOpenSettings: true)
            };
        }

        /// <summary>
        /// Backend statuses: 401 allows retry, 429 is treated as exhausted quota without retry,
        /// 408, 502, 503 and 504 are temporary, and any other status allows retry only from 500 up,
        /// so 500 retries and 400 does not. Settings is never offered.
        /// </summary>
        public static TranslationErrorPresentation From(BackendRequestException exception) =>
            exception.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new TranslationErrorPresentation(
                    "后台会话已失效",
                    "后台授权已失效，客户端会在下次重试时重新连接。",
                    CanRetry: true,
                    CanOpenSettings: false),
                HttpStatusCode.TooManyRequests => new TranslationErrorPresentation(
                    "官方翻译额度不足",
                    string.IsNullOrWhiteSpace(exception.Message)
                        ? "官方翻译额度不足，请稍后再试。"
                        : exception.Message,
                    CanRetry: false,
                    CanOpenSettings: false),
                HttpStatusCode.RequestTimeout or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout =>
                    new TranslationErrorPresentation(
                        $"后台官方翻译服务暂时不可用 ({(int)exception.StatusCode:D})",
                        "后台翻译服务当前不可用，请稍后重试。",
                        CanRetry: true,
                        CanOpenSettings: false),
                _ => new TranslationErrorPresentation(
                    $"后台请求失败 ({(int)exception.StatusCode:D})",
                    string.IsNullOrWhiteSpace(exception.Message)
                        ? "后台请求未能完成，请稍后重试。"
                        : exception.Message,
                    CanRetry: (int)exception.StatusCode >= 500,
                    CanOpenSettings: false)
            };
    }
}
