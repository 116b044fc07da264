/*
 * Backs the settings window: it fills the controls from the loaded AppSettings and
 * TranslationCredentials, tracks edits to decide whether there is anything to save, and on save
 * validates the form into a new AppSettings plus credentials for the injected apply delegate.
 * Connection tests, OCR model downloads and OCR status refreshes also go through delegates handed
 * to the constructor, and the window's lifetime token cancels the tests and downloads when it
 * closes. Hotkeys are recorded in the window's PreviewKeyDown into pending fields, which reach
 * settings only on save. Subscription details are read from an AppRuntime found in DataContext.
 * The theme combo previews a theme live, and closing the window re-applies the last saved theme.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;
using SnipLingo.Licensing;
using SnipLingo.Models;
using SnipLingo.Services;
using SnipLingo.Infrastructure;
using SnipLingo.Windows;

namespace SnipLingo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Persists and applies a fully validated settings object together with the credentials read at
    /// click time; SaveButton_Click awaits it, and its IsSuccess decides whether the form's state
    /// becomes the new saved baseline.
    /// </summary>
    private readonly Func<AppSettings, TranslationCredentials, Task<SettingsApplyResult>> _applySettingsAsync;
    /// <summary>
    /// Tests a provider built from the current, unsaved form; it gets the lifetime token, so
    /// closing the window cancels a test still in flight.
    /// </summary>
    private readonly Func<TranslationProvider, CancellationToken, Task<ConnectionTestResult>> _testConnectionAsync;
    /// <summary>
    /// Downloads the OCR model for a language tag and reports progress as a double; when null, the
    /// download button handler returns at once.
    /// </summary>
    private readonly Func<string, IProgress<double>, CancellationToken, Task>? _ensureOcrModelAsync;
    /// <summary>
    /// Re-reads every OCR model state; when null, a finished download only marks its own row ready
    /// instead of rebuilding the list.
    /// </summary>
    private readonly Func<IReadOnlyList<OcrLanguageModelStatus>>? _refreshOcrModelStatuses;
    /// <summary>
    /// Cancelled and disposed in the Closed handler; the tests and downloads that use its token
    /// treat a cancellation caused by closing as a quiet end, not an error.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Settings as last persisted: set in the constructor and replaced after each successful save.
    /// TryBuildSettings copies the fields the form does not edit from it, and
    /// CollectDisabledOcrModels keeps its disabled tags for models that are not listed.
    /// </summary>
    private AppSettings _loadedSettings;
    /// <summary>
    /// True until the end of the constructor; while true, MarkDirty, theme preview, provider-card
    /// animation and the remembered page index all stand still as controls are first filled.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Raised by one for each successful save animation; a delayed restore acts only if the number
    /// it captured is still current.
    /// </summary>
    private int _saveSuccessVersion;
    /// <summary>
    /// The Save button's normal content, taken once on the first success animation and reused by
    /// every later restore.
    /// </summary>
    private object? _saveButtonContent;
    private Brush? _saveButtonBackground;
    /// <summary>
    /// True once any edit has been made since load or the last successful save; it drives
    /// SaveButton.IsEnabled, the unsaved hint and Ctrl+S.
    /// </summary>
    private bool _settingsDirty;
    /// <summary>
    /// Page shown before the current selection change; -1 means none yet, which gives the first
    /// page a slide direction of 0.
    /// </summary>
    private int _previousNavigationIndex = -1;
    /// <summary>
    /// Control that the last failed TryBuildSettings points at (one of the hotkey recorders); it is
    /// cleared at the start of each build, so null after a failure means a provider field is at
    /// fault.
    /// </summary>
    private FrameworkElement? _validationTargetControl;
    /// <summary>
    /// Target language combo items: index 0 is the automatic option with a null code, and the rest
    /// follow the selected provider's language list in order.
    /// </summary>
    private List<TargetLanguageOption>? _targetLanguageOptions;
    /// <summary>
    /// Main hotkey as edited in the form; only a finished recording changes it, and only a
    /// successful save persists it. The key is kept in Key.ToString() form.
    /// </summary>
    private HotkeyModifiers _pendingHotkeyModifiers;
    private string _pendingHotkeyKey;
    /// <summary>
    /// Same as the main hotkey pair, for the hotkey that opens settings; it is validated only while
    /// its enable checkbox is checked.
    /// </summary>
    private HotkeyModifiers _pendingOpenSettingsHotkeyModifiers;
    private string _pendingOpenSettingsHotkeyKey;
    /// <summary>
    /// Theme the Closed handler re-applies; it changes only on a successful save, so a live preview
    /// that was never saved is undone when the window closes.
    /// </summary>
    private AppTheme _savedTheme;
    /// <summary>
    /// Recording flags; clicking either recorder cancels the other's recording first, so at most
    /// one of them is true.
    /// </summary>
    private bool _isRecordingHotkey;
    private bool _isRecordingOpenSettingsHotkey;
    // 静态字段 —— 跨窗口打开记住上次页签
    private static int _lastNavigationIndex;
    /// <summary>
    /// Keeps OnSubscriptionStateChanged attached to the runtime's event no more than once.
    /// </summary>
    private bool _subscriptionStateSubscribed;

    /// <summary>
    /// A null or empty ocrModelStatuses falls back to the catalogue defaults; the three trailing
    /// delegates are optional and switch off their features when null.
    /// </summary>
    internal MainWindow(
        AppSettings settings,
        TranslationCredentials credentials,
        IReadOnlyList<string> ocrLanguageTags,
        Func<AppSettings, TranslationCredentials, Task<SettingsApplyResult>> applySettingsAsync,
        Func<TranslationProvider, CancellationToken, Task<ConnectionTestResult>> testConnectionAsync,
        IReadOnlyList<OcrLanguageModelStatus>? ocrModelStatuses = null,
        Func<string, IProgress<double>, CancellationToken, Task>? ensureOcrModelAsync = null,
        Func<IReadOnlyList<OcrLanguageModelStatus>>? refreshOcrModelStatuses = null)
    {
        // Must come first: every named control used below only exists after the XAML is loaded.
        InitializeComponent();
        // Runs after InitializeComponent so the Width, Height, MinWidth and MinHeight set in XAML
        // are the values being clamped.
        ClampToWorkArea();
        _loadedSettings = settings;
        _applySettingsAsync = applySettingsAsync;
        _testConnectionAsync = testConnectionAsync;
        _ensureOcrModelAsync = ensureOcrModelAsync;
        _refreshOcrModelStatuses = refreshOcrModelStatuses;
        // Pending hotkeys start as the saved ones, so cancelling a recording shows the saved
        // combination again.
        _pendingHotkeyModifiers = settings.HotkeyModifiers;
        _pendingHotkeyKey = settings.HotkeyKey;
        _pendingOpenSettingsHotkeyModifiers = settings.OpenSettingsHotkeyModifiers;
        _pendingOpenSettingsHotkeyKey = settings.OpenSettingsHotkeyKey;
        _savedTheme = settings.Theme;
        HotkeyRecorder.Content = HotkeyText.Format(_pendingHotkeyModifiers, _pendingHotkeyKey);
        StartWithWindowsCheck.IsChecked = settings.StartWithWindows;
        MinimizeToTrayCheck.IsChecked = settings.MinimizeToTray;
        TurboOcrCheck.IsChecked = settings.EnableTurboOcrMode;
        OpenSettingsHotkeyRecorder.Content = HotkeyText.Format(_pendingOpenSettingsHotkeyModifiers, _pendingOpenSettingsHotkeyKey);
        EnableOpenSettingsHotkeyCheck.IsChecked = settings.EnableOpenSettingsHotkey;
        UpdateOpenSettingsHotkeyEnabled();
        // The static index is clamped into 0..3; setting it raises NavigationList_SelectionChanged
        // while _isInitializing is still true, so the static value is not rewritten here.
        NavigationList.SelectedIndex = Math.Clamp(_lastNavigationIndex, 0, SettingsPageCount - 1);
        // Runs before the provider combo has a selection, so SelectedTranslationProvider reads
        // Auto here and the list built is Auto's; SelectSavedTargetLanguage needs this list to be
        // non-empty.
        RebuildTargetLanguageOptions();
        // Picks the automatic entry when the saved settings use it; otherwise it looks up the
        // saved code, falling back to zh-CN and then to automatic.
        SelectSavedTargetLanguage(settings);

        TranslationProviderCombo.ItemsSource = TranslationProviderOption.All;
        // First requires the saved provider to be one of the dropdown options, or it throws. A
        // rebuild of the language list for this provider keeps the chosen code when the new list
        // offers it.
        TranslationProviderCombo.SelectedItem = TranslationProviderOption.All.First(option => option.Value == settings.TranslationProvider);
        BaseUrlTextBox.Text = settings.BaseUrl;
        ModelTextBox.Text = settings.Model;
        // Secrets are loaded before AttachDirtyTracking, and _isInitializing is still true, so
        // filling the boxes does not count as an edit.
        ApiKeyBox.Password = credentials.OpenAiApiKey;
        TencentSecretIdBox.Password = credentials.TencentSecretId;
        TencentSecretKeyBox.Password = credentials.TencentSecretKey;
        MicrosoftSubscriptionKeyBox.Password = credentials.MicrosoftSubscriptionKey;
        MicrosoftRegionTextBox.Text = settings.MicrosoftRegion;
        BaiduAppIdBox.Password = credentials.BaiduAppId;
        BaiduSecretKeyBox.Password = credentials.BaiduSecretKey;
        AliyunAccessKeyIdBox.Password = credentials.AliyunAccessKeyId;
        AliyunAccessKeySecretBox.Password = credentials.AliyunAccessKeySecret;
        HuaweiAccessKeyBox.Password = credentials.HuaweiAccessKey;
        HuaweiSecretKeyBox.Password = credentials.HuaweiSecretKey;
        HuaweiProjectIdBox.Password = credentials.HuaweiProjectId;
        VolcengineAccessKeyIdBox.Password = credentials.VolcengineAccessKeyId;
        VolcengineSecretAccessKeyBox.Password = credentials.VolcengineSecretAccessKey;
        NiuTransApiKeyBox.Password = credentials.NiuTransApiKey;
        NiuTransAppIdBox.Password = credentials.NiuTransAppId;
        YoudaoAppKeyBox.Password = credentials.YoudaoAppKey;
        YoudaoAppSecretBox.Password = credentials.YoudaoAppSecret;
        IflytekAppIdBox.Password = credentials.IflytekAppId;
        IflytekApiKeyBox.Password = credentials.IflytekApiKey;
        IflytekApiSecretBox.Password = credentials.IflytekApiSecret;
        GoogleApiKeyBox.Password = credentials.GoogleApiKey;
        YandexApiKeyBox.Password = credentials.YandexApiKey;

        ThemeCombo.ItemsSource = ThemeOption.All;
        // As with providers, First requires the saved theme to be one of the three ThemeOption
        // entries.
        ThemeCombo.SelectedItem = ThemeOption.All.First(option => option.Value == settings.Theme);
        // An empty or missing status list is replaced by built-in models plus every downloadable
        // model marked as not installed.
        var savedStatuses = ocrModelStatuses is { Count: > 0 }
            ? ocrModelStatuses
            : CreateDefaultOcrModelStatuses();
        // The enhanced and tiny tags are filtered out of the list; each remaining row starts
        // enabled unless its tag is in DisabledOcrModels, compared case-insensitively.
        var ocrModels = savedStatuses
            .Where(IsUserVisibleOcrModel)
            .Select(status => new OcrLanguageUiModel(
                status,
                !settings.DisabledOcrModels.Contains(status.LanguageTag, StringComparer.OrdinalIgnoreCase)))
            .ToList();
        // Rows are hooked before binding, so toggling any row's IsEnabled marks the form dirty.
        TrackOcrModelEnableChanges(ocrModels);
        OcrLanguageList.ItemsSource = ocrModels;
        // Applies the turbo OCR state to the new rows: with turbo on, their checkboxes are
        // disabled.
        UpdateOcrLanguageCheckEnabled();
        WindowEffects.Configure(this, settings.Theme, false, true);

        // Shows only the field card for the saved provider; no fade-in plays because
        // initialization is still under way.
        UpdateTranslationProviderFields();
        // Attached after every control holds its saved value, so only later user edits reach
        // MarkDirty.
        AttachDirtyTracking();

        // Runs only on a real close, not on hide-to-tray. It cancels any running test or download
        // before disposing the token, then re-applies the saved theme to undo an unsaved preview.
        Closed += (_, _) =>
        {
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation.Dispose();
            SystemTheme.Apply(Application.Current, _savedTheme);
        };

        // From here on, edits mark the form dirty; the Save button starts disabled because nothing
        // has changed yet.
        _isInitializing = false;
        UpdateSaveButtonState();
    }

    /// <summary>
    /// Subscription work runs only when the DataContext is an AppRuntime. The refresh is queued on
    /// the dispatcher and not awaited, and the whole window fades in over 180 ms when client area
    /// animation is on.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (DataContext is AppRuntime runtime)
        {
            // The queued refresh's returned task is discarded; OnSubscriptionStateChanged queues
            // the same call whenever the runtime reports a change.
            _ = Dispatcher.BeginInvoke(() => runtime.RefreshSubscriptionStatusAsync());
            if (!_subscriptionStateSubscribed)
            {
                runtime.SubscriptionStateChanged += OnSubscriptionStateChanged;
                _subscriptionStateSubscribed = true;
            }
        }

        // Content fade-in
        if (SystemParameters.ClientAreaAnimation)
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }
    }

    /// <summary>
    /// Queues a subscription refresh on the window's dispatcher each time the runtime raises its
    /// state-changed event.
    /// </summary>
    private void OnSubscriptionStateChanged(object? sender, EventArgs e)
    {
        if (DataContext is AppRuntime runtime)
            _ = Dispatcher.BeginInvoke(() => runtime.RefreshSubscriptionStatusAsync());
    }

    /// <summary>
    /// Raised after the window has hidden itself, so a capture does not include this window.
    /// </summary>
    public event EventHandler? StartCaptureRequested;
    public event EventHandler? CheckUpdatesRequested;
    /// <summary>
    /// Raised from OnClosing only when the tray checkbox is unchecked, just before the window
    /// actually closes.
    /// </summary>
    public event EventHandler? ExitRequested;

    /// <summary>
    /// Reads the tray checkbox as it is now, saved or not. When checked, the close is cancelled:
    /// the window is restored to Normal, hidden and MinimizedToTray is raised, and because Closed
    /// never fires, the lifetime token and the theme preview both stay as they are.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (MinimizeToTrayCheck.IsChecked == true)
        {
            // 点击 X 时只隐藏到托盘
            e.Cancel = true;
            WindowState = WindowState.Normal;
            Hide();
            MinimizedToTray?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            ExitRequested?.Invoke(this, EventArgs.Empty);
            base.OnClosing(e);
        }
    }

    public event EventHandler? MinimizedToTray;

    /// <summary>
    /// Index 1 is the translation page in GetSettingsPage; SaveButton_Click also uses this to show
    /// an error notice.
    /// </summary>
    internal void ShowTranslationPage()
    {
        NavigationList.SelectedIndex = 1;
    }

    /// <summary>
    /// Index 2 is the appearance page; the selection change runs the usual page animation.
    /// </summary>
    internal void ShowAppearancePageForPreview()
    {
        NavigationList.SelectedIndex = 2;
    }

    /// <summary>
    /// Shrinks the window to leave a 32 px margin inside the work area, but never below its minimum
    /// size. Example: work area height 728, Height 800, MinHeight 600 gives min(800, max(600, 696))
    /// = 696.
    /// </summary>
    private void ClampToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        Width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 32));
        Height = Math.Min(Height, Math.Max(MinHeight, workArea.Height - 32));
    }

    // ------------------------------------------------------------------
    // Navigation animation
    // ------------------------------------------------------------------

    private void NavigationList_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        // Returns while the page elements are not yet assigned, and when the list has no selection
        // (index -1).
        if (GeneralPage is null || NavigationList.SelectedIndex < 0) return;
        var selectedIndex = NavigationList.SelectedIndex;
        var selectedPage = GetSettingsPage(selectedIndex);
        if (selectedPage is null) return;

        // A newly shown page always starts scrolled to the top.
        ContentScrollViewer.ScrollToTop();

        // The previous page is used only when its index is in range and differs from the new one;
        // otherwise nothing fades out.
        var previousIndex = _previousNavigationIndex;
        var previousPage = previousIndex >= 0 && previousIndex < SettingsPageCount && previousIndex != selectedIndex
            ? GetSettingsPage(previousIndex)
            : null;
        // +1 when moving down the list, -1 when moving up, 0 on the first show. Example: going
        // from 0 to 2 gives Sign(2) = 1, and the page slides in from 24 px to the right.
        var direction = previousIndex < 0 || selectedIndex == previousIndex
            ? 0
            : Math.Sign(selectedIndex - previousIndex);

        // Everything except the incoming and outgoing pages is collapsed at once, so a third page
        // still fading out after a fast switch disappears at once.
        foreach (var page in AllSettingsPages)
            if (page != selectedPage && page != previousPage)
                page.Visibility = Visibility.Collapsed;

        // The old page stays visible during its fade and AnimatePageOut collapses it afterwards.
        if (previousPage is not null && previousPage != selectedPage)
            AnimatePageOut(previousPage);

        selectedPage.Visibility = Visibility.Visible;
        AnimatePageIn(selectedPage, direction);

        // The static index is written only after construction, so it reflects pages the user
        // picked and carries over to the next window.
        _previousNavigationIndex = selectedIndex;
        if (!_isInitializing)
            _lastNavigationIndex = selectedIndex;
    }

    /// <summary>
    /// Array order must match GetSettingsPage and SettingsPageCount; ShowPageContainingControl
    /// treats each element's position as its navigation index.
    /// </summary>
    private FrameworkElement[] AllSettingsPages =>
        [GeneralPage, TranslationPage, AppearancePage, PrivacyPage];

    private FrameworkElement? GetSettingsPage(int index) => index switch
    {
        0 => GeneralPage,
        1 => TranslationPage,
        2 => AppearancePage,
        3 => PrivacyPage,
        _ => null
    };

    /// <summary>
    /// A running opacity animation is removed first, because while it is active it overrides any
    /// local Opacity value set here.
    /// </summary>
    private void AnimatePageIn(FrameworkElement page, int direction)
    {
        page.BeginAnimation(OpacityProperty, null);
        // Without client area animation the page is shown fully opaque at once, with its cards
        // reset.
        if (!SystemParameters.ClientAreaAnimation)
        {
            page.Opacity = 1;
            page.RenderTransform = null;
            ResetCardStagger(page);
            return;
        }

        // Fades in over 180 ms while sliding from direction × 24 px to 0 over 200 ms; direction -1
        // starts at -24, and 0 gives a pure fade.
        page.Opacity = 0;
        const double slideOffset = 24;
        var initialOffset = direction * slideOffset;
        var transform = new TranslateTransform(initialOffset, 0);
        page.RenderTransform = transform;
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });

        var slideAnim = new DoubleAnimation(initialOffset, 0, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // Clears the transform once the slide ends, so the finished page carries no leftover
        // offset.
        slideAnim.Completed += (_, _) => page.RenderTransform = null;
        transform.BeginAnimation(TranslateTransform.XProperty, slideAnim);

        AnimateCardStagger(page);
    }

    /// <summary>
    /// Without animation the page is collapsed at once. Otherwise it fades from 1 to 0 over 120 ms,
    /// and on completion its opacity animation is removed, Opacity and transform are reset and the
    /// page is collapsed, ready to be shown again.
    /// </summary>
    private static void AnimatePageOut(FrameworkElement page)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            page.Opacity = 1;
            page.RenderTransform = null;
            page.Visibility = Visibility.Collapsed;
            return;
        }

        page.BeginAnimation(OpacityProperty, null);

        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        fadeOut.Completed += (_, _) =>
        {
            page.BeginAnimation(OpacityProperty, null);
            page.Opacity = 1;
            page.RenderTransform = null;
            page.Visibility = Visibility.Collapsed;
        };
        page.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// Animates only Border elements that are direct logical children of the page and use
    /// SettingsCardStyle, compared by reference, so nested borders are left alone. Each card's
    /// delay is i × 40 ms; the fourth card (i = 3) starts at 120 ms, fades over 200 ms and rises 10
    /// px over 240 ms.
    /// </summary>
    private void AnimateCardStagger(FrameworkElement page)
    {
        var cardStyle = (Style)page.FindResource("SettingsCardStyle");
        var cards = new List<Border>();

        foreach (var child in LogicalTreeHelper.GetChildren(page))
        {
            if (child is Border card && card.Style == cardStyle)
                cards.Add(card);
        }

        for (var i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            var delay = TimeSpan.FromMilliseconds(i * 40);

            // Clearing the previous fade lets the local Opacity of 0 apply until the delayed
            // animation begins.
            card.BeginAnimation(OpacityProperty, null);
            card.Opacity = 0;

            var transform = new TranslateTransform(0, 10);
            card.RenderTransform = transform;

            var fadeAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
            {
                BeginTime = delay,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            card.BeginAnimation(OpacityProperty, fadeAnim);

            var slideAnim = new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(240))
            {
                BeginTime = delay,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            transform.BeginAnimation(TranslateTransform.YProperty, slideAnim);
        }
    }

    /// <summary>
    /// Uses the same card match as AnimateCardStagger and returns each card to full opacity with no
    /// offset, for when animation is off.
    /// </summary>
    private static void ResetCardStagger(FrameworkElement page)
    {
        var cardStyle = (Style)page.FindResource("SettingsCardStyle");
        foreach (var child in LogicalTreeHelper.GetChildren(page))
        {
            if (child is Border card && card.Style == cardStyle)
            {
                card.BeginAnimation(OpacityProperty, null);
                card.Opacity = 1;
                card.RenderTransform = null;
            }
        }
    }

    /// <summary>
    /// Replaces any running value animation with a 400 ms eased move to the new value; without
    /// client area animation the value is set directly.
    /// </summary>
    private static void AnimateBarValue(ProgressBar bar, double value)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            bar.Value = value;
            return;
        }

        bar.BeginAnimation(RangeBase.ValueProperty, null);
        var anim = new DoubleAnimation(bar.Value, value, TimeSpan.FromMilliseconds(400))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        bar.BeginAnimation(RangeBase.ValueProperty, anim);
    }

    // ------------------------------------------------------------------
    // Dirty tracking — 显式"保存设置"按钮模式
    // ------------------------------------------------------------------

    private void AttachDirtyTracking()
    {
        // PasswordBox
        foreach (var pw in new[] {
            ApiKeyBox, TencentSecretIdBox, TencentSecretKeyBox, MicrosoftSubscriptionKeyBox,
            BaiduAppIdBox, BaiduSecretKeyBox,
            AliyunAccessKeyIdBox, AliyunAccessKeySecretBox,
            HuaweiAccessKeyBox, HuaweiSecretKeyBox, HuaweiProjectIdBox,
            VolcengineAccessKeyIdBox, VolcengineSecretAccessKeyBox,
            NiuTransApiKeyBox, NiuTransAppIdBox,
            YoudaoAppKeyBox, YoudaoAppSecretBox,
            IflytekAppIdBox, IflytekApiKeyBox, IflytekApiSecretBox,
            GoogleApiKeyBox, YandexApiKeyBox
        })
        {
            // The same 22 secret boxes that BuildCredentials reads; any change marks the form
            // dirty.
            pw.PasswordChanged += (_, _) => MarkDirty();
        }

        // TextBox
        foreach (var tb in new[] { BaseUrlTextBox, ModelTextBox, MicrosoftRegionTextBox })
        {
            // Trimmed copies of these boxes are what TryBuildSettings saves.
            tb.TextChanged += (_, _) => MarkDirty();
        }

        // ComboBox
        foreach (var cb in new ComboBox[] { TargetLanguageModeCombo, TranslationProviderCombo, ThemeCombo })
        {
            // A provider change that rebuilds the target language list also changes that combo's
            // selection, and so marks the form dirty through it.
            cb.SelectionChanged += (_, _) => MarkDirty();
        }

        // CheckBox
        foreach (var chk in new[]
        {
            EnableOpenSettingsHotkeyCheck, MinimizeToTrayCheck,
            StartWithWindowsCheck, TurboOcrCheck
        })
        {
            // Both directions count as edits; the hotkey recorders are not listed because
            // FinishHotkeyRecording and FinishOpenSettingsHotkeyRecording call MarkDirty
            // themselves.
            chk.Checked += (_, _) => MarkDirty();
            chk.Unchecked += (_, _) => MarkDirty();
        }
    }

    /// <summary>
    /// Only IsEnabled changes mark the form dirty; notifications for any other property, such as
    /// download progress, are ignored.
    /// </summary>
    private void TrackOcrModelEnableChanges(IEnumerable<OcrLanguageUiModel> models)
    {
        foreach (var model in models)
        {
            model.PropertyChanged += (_, eventArgs) =>
            {
                if (eventArgs.PropertyName == nameof(OcrLanguageUiModel.IsEnabled))
                    MarkDirty();
            };
        }
    }

    /// <summary>
    /// Validation feedback is cleared on every edit, even when the form is already dirty or still
    /// initializing; the dirty flag and Save button change only on the first edit.
    /// </summary>
    private void MarkDirty()
    {
        ClearTransientValidationFeedback();
        if (_isInitializing || _settingsDirty)
            return;
        _settingsDirty = true;
        UpdateSaveButtonState();
    }

    /// <summary>
    /// Only the hotkey status colours are reset; their text stays until the next recording or
    /// validation.
    /// </summary>
    private void ClearTransientValidationFeedback()
    {
        if (SettingsValidationNotice is not null && SettingsValidationNotice.Visibility == Visibility.Visible)
        {
            SettingsValidationNotice.Visibility = Visibility.Collapsed;
        }

        HotkeyStatus.Foreground = (Brush)FindResource("SecondaryTextBrush");
        OpenSettingsHotkeyStatus.Foreground = (Brush)FindResource("SecondaryTextBrush");
    }

    /// <summary>
    /// Called after a successful save; it does nothing if the form was not dirty.
    /// </summary>
    private void ResetDirty()
    {
        if (!_settingsDirty) return;
        _settingsDirty = false;
        UpdateSaveButtonState();
    }

    /// <summary>
    /// The Save button is enabled exactly when the form is dirty; SaveButton_Click disables it
    /// while saving and calls this in its finally block to re-evaluate.
    /// </summary>
    private void UpdateSaveButtonState()
    {
        if (SaveButton is null) return;
        SaveButton.IsEnabled = _settingsDirty;
        UnsavedHint.Visibility = _settingsDirty ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------------
    // Entrance animation
    // ------------------------------------------------------------------

    private void Window_Loaded(object sender, RoutedEventArgs eventArgs)
    {
        // The entrance scales the root from 0.97 to 1 over 260 ms, one animation driving both
        // axes, while it fades in over 220 ms.
        if (SystemParameters.ClientAreaAnimation)
        {
            RootGrid.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });

            var scaleTransform = new ScaleTransform(0.97, 0.97);
            RootGrid.RenderTransform = scaleTransform;
            var scaleAnim = new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
        }

        // First synchronous fill of the subscription panel; later refreshes go through
        // RefreshSubscriptionStatus.
        UpdateSubscriptionStatus();
    }

    /// <summary>
    /// Shapes the subscription panel for trial, active or expired; any other status leaves the
    /// panel as it was.
    /// </summary>
    internal void SetSubscriptionStatus(LicenseStatus status, DateTime? expiryDate, int mtRemaining, int aiRemaining, int mtTotal, int aiTotal, int trialDaysRemaining)
    {
        switch (status)
        {
            case LicenseStatus.Trial:
                SubscriptionStatusText.Text = "试用中";
                SubscriptionStatusText.Foreground = (Brush)FindResource("AccentBrush");
                TrialStatusPanel.Visibility = Visibility.Visible;
                ActiveStatusPanel.Visibility = Visibility.Collapsed;
                TrialInfoText.Text = $"免费试用剩余 {trialDaysRemaining} 天\n" +
                                     $"机翻 {mtRemaining:N0}/{mtTotal:N0} 字 · AI 翻译 {aiRemaining:N0}/{aiTotal:N0} 字";
                // The trial bar shows combined use of both quotas as a percentage. Example:
                // mtTotal 50,000 with 40,000 left and aiTotal 30,000 untouched gives 10,000 /
                // 80,000 × 100 = 12.5.
                var trialUsed = (mtTotal - mtRemaining) + (aiTotal - aiRemaining);
                var trialAll = mtTotal + aiTotal;
                AnimateBarValue(TrialProgressBar, trialAll > 0 ? (double)trialUsed / trialAll * 100 : 0);
                UpgradeButton.Visibility = Visibility.Visible;
                break;

            case LicenseStatus.Active:
                // Totals of zero on both quotas are what UpdateSubscriptionStatus passes for
                // buyout users, so this branch shows the buyout wording instead of quota usage.
                if (mtTotal == 0 && aiTotal == 0)
                {
                    SubscriptionStatusText.Foreground = (Brush)FindResource("AccentBrush");
                    TrialStatusPanel.Visibility = Visibility.Collapsed;
                    ActiveStatusPanel.Visibility = Visibility.Visible;
                    // The longer buyout notice appears only while the runtime's BuyoutNoticeShown
                    // is false; MarkBuyoutNoticeShown is then called, so later updates use the
                    // short wording.
                    if (DataContext is AppRuntime runtime && !runtime.Settings.BuyoutNoticeShown)
                    {
                        SubscriptionStatusText.Text = "已激活 · 买断授权";
                        ActiveInfoText.Text = "买断授权（不含官方翻译额度）";
                        UsageMtText.Text = "官方翻译额度不适用";
                        UsageAiText.Text = "请使用自配翻译服务";
                        runtime.MarkBuyoutNoticeShown();
                    }
                    else
                    {
                        SubscriptionStatusText.Text = "已激活";
                        ActiveInfoText.Text = "买断授权 · 自配翻译服务";
                        UsageMtText.Text = "官方翻译额度不适用";
                        UsageAiText.Text = "翻译费用由自配接口承担";
                    }
                    // Bars are zeroed directly, without animation, since there is no quota to
                    // show.
                    UsageMtBar.Maximum = 0;
                    UsageMtBar.Value = 0;
                    UsageAiBar.Maximum = 0;
                    UsageAiBar.Value = 0;
                    UpgradeButton.Visibility = Visibility.Collapsed;
                    break;
                }
                SubscriptionStatusText.Text = "已激活";
                SubscriptionStatusText.Foreground = (Brush)FindResource("AccentBrush");
                TrialStatusPanel.Visibility = Visibility.Collapsed;
                ActiveStatusPanel.Visibility = Visibility.Visible;
                // A null expiryDate formats as an empty string in the interpolation, leaving the
                // date blank.
                ActiveInfoText.Text = $"有效期至 {expiryDate:yyyy-MM-dd}";
                var mtUsed = mtTotal - mtRemaining;
                // The percentage uses integer division. Example: total 300,000 with 225,000 left
                // gives 75,000 × 100 / 300,000 = 25; a zero total shows 0 rather than dividing.
                UsageMtText.Text = $"机翻 {mtUsed:N0}/{mtTotal:N0} 字 ({(mtTotal > 0 ? mtUsed * 100 / mtTotal : 0)}%)";
                // Maximum is set to the raw total so the bar's value can be the raw used count.
                UsageMtBar.Maximum = mtTotal;
                AnimateBarValue(UsageMtBar, mtUsed);
                var aiUsed = aiTotal - aiRemaining;
                UsageAiText.Text = $"AI 翻译 {aiUsed:N0}/{aiTotal:N0} 字 ({(aiTotal > 0 ? aiUsed * 100 / aiTotal : 0)}%)";
                UsageAiBar.Maximum = aiTotal;
                AnimateBarValue(UsageAiBar, aiUsed);
                UpgradeButton.Visibility = Visibility.Collapsed;
                break;

            case LicenseStatus.Expired:
                SubscriptionStatusText.Text = "已过期";
                SubscriptionStatusText.Foreground = (Brush)FindResource("ErrorBrush");
                TrialStatusPanel.Visibility = Visibility.Visible;
                ActiveStatusPanel.Visibility = Visibility.Collapsed;
                var ownerRuntime = DataContext as AppRuntime;
                // The wording depends on whether a license was ever activated; with no AppRuntime
                // in DataContext the trial-ended text is shown.
                TrialInfoText.Text = ownerRuntime?.HasEverActivated() == true
                    ? "订阅已到期，请续费后继续使用。"
                    : "试用期已结束，请购买订阅继续使用。";
                // An expired license always shows a full bar.
                AnimateBarValue(TrialProgressBar, 100);
                UpgradeButton.Visibility = Visibility.Visible;
                UpgradeButton.Content = "续费订阅 — 1.99 元/月";
                break;
        }
    }

    /// <summary>
    /// Gathers status, remaining quota, expiry and trial days from the runtime and does nothing
    /// without one.
    /// </summary>
    private void UpdateSubscriptionStatus()
    {
        if (DataContext is not AppRuntime runtime) return;

        var status = runtime.GetLicenseStatus();
        var (mtRemaining, aiRemaining) = runtime.GetRemainingQuota();
        var expiry = runtime.GetExpiryDate();
        var trialDays = runtime.GetTrialRemainingDays();
        var isBuyoutUser = runtime.IsBuyoutUser;

        // Compute total limits
        var mtTotal = isBuyoutUser ? 0 : status == LicenseStatus.Trial ? 50_000 : 300_000;
        var aiTotal = isBuyoutUser ? 0 : status == LicenseStatus.Trial ? 30_000 : 100_000;

        SetSubscriptionStatus(status, expiry, mtRemaining, aiRemaining,
            mtTotal, aiTotal, trialDays);
    }

    /// <summary>
    /// Does nothing before the window has loaded, since Window_Loaded makes the first update;
    /// afterwards the update is queued on the dispatcher.
    /// </summary>
    internal void RefreshSubscriptionStatus()
    {
        if (!IsLoaded)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(UpdateSubscriptionStatus);
    }

    // ------------------------------------------------------------------
    // Custom titlebar — minimize / maximize / close
    // ------------------------------------------------------------------

    private void Window_StateChanged(object? sender, EventArgs eventArgs)
    {
        // Keeps the button glyph, tooltip and automation name in step with the window state, so
        // the same button reads as restore when maximized.
        var isMax = WindowState == WindowState.Maximized;
        MaximizeButton.Content = isMax ? "\uE923" : "\uE922"; // restore vs maximize
        MaximizeButton.ToolTip = isMax ? "还原" : "最大化";
        System.Windows.Automation.AutomationProperties.SetName(MaximizeButton, isMax ? "还原" : "最大化");
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseWindowButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Goes through OnClosing, so with the tray checkbox checked this only hides the window.
        Close();
    }

    private void UpgradeButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Needs both an AppRuntime and its license manager; without either, clicking does nothing.
        if (DataContext is not AppRuntime runtime)
            return;

        var licenseManager = runtime.GetLicenseManager();
        if (licenseManager is null)
            return;

        var window = new ActivationWindow(licenseManager, runtime.ActivateOnlineAsync, runtime.MonthlyPurchaseUrl, runtime.LifetimePurchaseUrl)
        {
            Owner = this
        };

        // The panel is refreshed only when the modal activation dialog returns true.
        if (window.ShowDialog() == true)
            UpdateSubscriptionStatus();
    }

    private void TextTranslationButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Show the text translation window
        if (DataContext is AppRuntime runtime)
        {
            // Each click opens a new non-modal window owned by this one.
            var textTranslationWindow = new TextTranslationWindow(runtime)
            {
                Owner = this
            };
            textTranslationWindow.Show();
        }
    }

    // ------------------------------------------------------------------
    // Hotkey recorder
    // ------------------------------------------------------------------

    private void HotkeyRecorder_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Starting this recorder cancels the other one, so only one hotkey is ever being recorded.
        if (_isRecordingOpenSettingsHotkey)
        {
            FinishOpenSettingsHotkeyRecording(cancelled: true);
        }
        _isRecordingHotkey = true;
        HotkeyRecorder.Content = "请按新的快捷键…";
        HotkeyStatus.Text = "按 Esc 取消";
        HotkeyStatus.Foreground = (Brush)FindResource("SecondaryTextBrush");
        HotkeyRecorder.BorderBrush = (Brush)FindResource("AccentBrush");
        HotkeyRecorder.BorderThickness = new Thickness(2);
        // Focus goes to the recorder, while Window_PreviewKeyDown catches the keys at window
        // level.
        HotkeyRecorder.Focus();
    }

    private void OpenSettingsHotkeyRecorder_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_isRecordingHotkey)
        {
            FinishHotkeyRecording(cancelled: true);
        }
        _isRecordingOpenSettingsHotkey = true;
        OpenSettingsHotkeyRecorder.Content = "请按新的快捷键…";
        OpenSettingsHotkeyStatus.Text = "按 Esc 取消";
        OpenSettingsHotkeyStatus.Foreground = (Brush)FindResource("SecondaryTextBrush");
        OpenSettingsHotkeyRecorder.BorderBrush = (Brush)FindResource("AccentBrush");
        OpenSettingsHotkeyRecorder.BorderThickness = new Thickness(2);
        OpenSettingsHotkeyRecorder.Focus();
    }

    private void OpenSettingsHotkeyEnable_Changed(object sender, RoutedEventArgs eventArgs)
    {
        // The constructor calls UpdateOpenSettingsHotkeyEnabled itself after setting the checkbox,
        // so events during initialization are skipped.
        if (_isInitializing)
        {
            return;
        }
        UpdateOpenSettingsHotkeyEnabled();
    }

    private void UpdateOpenSettingsHotkeyEnabled()
    {
        var enabled = EnableOpenSettingsHotkeyCheck.IsChecked == true;
        // Unchecking the box cancels a recording in progress, so no hotkey is recorded for a
        // disabled action.
        if (!enabled && _isRecordingOpenSettingsHotkey)
        {
            FinishOpenSettingsHotkeyRecording(cancelled: true);
        }
        OpenSettingsHotkeyRecorder.IsEnabled = enabled;
        OpenSettingsHotkeyStatus.Text = enabled ? string.Empty : "已停用";
    }

    /// <summary>
    /// Tunnelling handler at window level, so keys are seen before the focused control. It handles
    /// open-settings recording first, then the shortcuts used when nothing is being recorded, then
    /// main hotkey recording.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (_isRecordingOpenSettingsHotkey)
        {
            // While recording, every key is marked handled, so keystrokes do not reach text boxes
            // or buttons.
            eventArgs.Handled = true;
            if (eventArgs.Key == Key.Escape)
            {
                FinishOpenSettingsHotkeyRecording(cancelled: true);
                return;
            }

            // Alt combinations arrive as Key.System with the real key in SystemKey; Alt+Q, for
            // example, records Q.
            var recordedKey = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
            // A modifier pressed alone keeps recording going and waits for the non-modifier key.
            if (IsModifierKey(recordedKey))
                return;

            var recordedModifiers = ToHotkeyModifiers(Keyboard.Modifiers);
            // A key with no modifier is refused with a message, and recording continues.
            if (recordedModifiers == HotkeyModifiers.None || recordedKey == Key.None)
            {
                OpenSettingsHotkeyStatus.Text = "请至少同时按下 Ctrl、Alt、Shift 或 Win 中的一个";
                return;
            }

            // The new key is compared with the pending main hotkey, not the saved one, in the same
            // Key.ToString() form.
            if (recordedModifiers == _pendingHotkeyModifiers
                && string.Equals(recordedKey.ToString(), _pendingHotkeyKey, StringComparison.OrdinalIgnoreCase))
            {
                OpenSettingsHotkeyStatus.Text = "不能与框选快捷键相同";
                return;
            }

            // The new combination is stored and recording ends; FinishOpenSettingsHotkeyRecording
            // then marks the form dirty.
            _pendingOpenSettingsHotkeyModifiers = recordedModifiers;
            _pendingOpenSettingsHotkeyKey = recordedKey.ToString();
            FinishOpenSettingsHotkeyRecording(cancelled: false);
            return;
        }

        if (!_isRecordingHotkey)
        {
            // Ctrl+S 保存
            if (eventArgs.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Ctrl+S does nothing when there are no changes or a save is still running (its
                // button is disabled then), but the key is still marked handled.
                if (_settingsDirty && SaveButton.IsEnabled)
                    SaveButton_Click(SaveButton, new RoutedEventArgs());
                // Ctrl+S is marked handled even when nothing is saved, so it never reaches the
                // focused control.
                eventArgs.Handled = true;
                return;
            }

            // Esc 关闭设置窗口
            if (eventArgs.Key == Key.Escape
                && !IsComboBoxDropDownOpen())
            {
                // Esc closes through OnClosing, so it may only hide to the tray; an open drop-down
                // gets the Esc instead.
                Close();
                eventArgs.Handled = true;
            }
            return;
        }

        // Main recorder path: it applies the same Alt, modifier-only and no-modifier rules as
        // above, but the clash with the open-settings hotkey is checked only on save, in
        // TryBuildSettings.
        eventArgs.Handled = true;
        if (eventArgs.Key == Key.Escape)
        {
            FinishHotkeyRecording(cancelled: true);
            return;
        }

        var key = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
        if (IsModifierKey(key))
            return;

        var modifiers = ToHotkeyModifiers(Keyboard.Modifiers);
        if (modifiers == HotkeyModifiers.None || key == Key.None)
        {
            HotkeyStatus.Text = "请至少同时按下 Ctrl、Alt、Shift 或 Win 中的一个";
            return;
        }

        // The key is stored as its Key name; TryBuildSettings later requires
        // HotkeyService.TryGetVirtualKey to accept it.
        _pendingHotkeyModifiers = modifiers;
        _pendingHotkeyKey = key.ToString();
        FinishHotkeyRecording(cancelled: false);
    }

    /// <summary>
    /// Both left and right variants of Ctrl, Shift, Alt and Win count as modifiers.
    /// </summary>
    private static bool IsModifierKey(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl
            or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt
            or Key.LWin or Key.RWin;
    }

    /// <summary>
    /// Walks visual parents upward from the focused element and returns false once the top of the
    /// tree is reached without an open combo box.
    /// </summary>
    private static bool IsComboBoxDropDownOpen()
    {
        var element = Keyboard.FocusedElement as DependencyObject;
        while (element is not null)
        {
            if (element is ComboBox comboBox && comboBox.IsDropDownOpen)
                return true;
            // The popup's visual tree ends at its own root, but the parts of the combo box's
            // template inside it name the combo box as their templated parent.
            if (element is FrameworkElement { TemplatedParent: ComboBox { IsDropDownOpen: true } })
                return true;
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    // ------------------------------------------------------------------
    // Translation page
    // ------------------------------------------------------------------

    private async void TestConnectionButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A form error is shown in the status line without calling the test delegate. For Auto,
        // TryCreateProvider succeeds with a null provider, and UpdateTranslationProviderFields
        // collapses the test card for that kind.
        if (!TryCreateProvider(out var provider, out var error))
        {
            ConnectionStatus.Foreground = (Brush)FindResource("ErrorBrush");
            ConnectionStatus.Text = error!;
            return;
        }

        // The button stays disabled until the test ends, so only one test runs at a time.
        TestConnectionButton.IsEnabled = false;
        ConnectionStatus.Foreground = (Brush)FindResource("SecondaryTextBrush");
        ConnectionStatus.Text = "正在连接…";
        try
        {
            var result = await _testConnectionAsync(provider!, _lifetimeCancellation.Token);
            ConnectionStatus.Foreground = (Brush)FindResource(result.IsSuccess ? "SuccessBrush" : "ErrorBrush");
            // A note returned with a success replaces the default success text.
            ConnectionStatus.Text = result.IsSuccess
                ? result.Note ?? "连接成功，请点击“保存设置”后生效"
                : result.ErrorMessage ?? "连接失败";
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ConnectionStatus.Foreground = (Brush)FindResource("ErrorBrush");
            ConnectionStatus.Text = "连接测试失败，请检查接口配置后重试。";
        }
        finally
        {
            // The button is re-enabled only while the window is still loaded.
            if (IsLoaded)
                TestConnectionButton.IsEnabled = true;
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Any earlier notice is hidden before validating again.
        SettingsValidationNotice.Visibility = Visibility.Collapsed;
        if (!TryBuildSettings(out var settings, out var error))
        {
            // A hotkey error names its recorder; otherwise the first field of the selected
            // provider's group is used. For endpoint providers this is the base URL when it fails
            // validation, else the model box.
            var target = _validationTargetControl ?? GetProviderErrorTarget(SelectedTranslationProvider);
            if (target is not null)
            {
                // Moves to the page holding the field, shows the message there and focuses the
                // field.
                ShowValidationTargetError(error!, target);
            }
            else if (SettingsValidationNoticeText is not null)
            {
                SettingsValidationNoticeText.Text = error!;
                SettingsValidationNotice.Visibility = Visibility.Visible;
                ShowTranslationPage();
            }
            return;
        }

        // Disabled for the whole save so Ctrl+S and clicks cannot start a second one; the finally
        // block re-enables it only if the form is still dirty.
        SaveButton.IsEnabled = false;
        SaveStatus.Foreground = (Brush)FindResource("SecondaryTextBrush");
        SaveStatus.Text = "正在保存…";
        try
        {
            // Credentials are read from the boxes now, together with the settings built above.
            var result = await _applySettingsAsync(settings!, BuildCredentials());
            SaveStatus.Foreground = (Brush)FindResource(result.IsSuccess ? "SuccessBrush" : "ErrorBrush");
            SaveStatus.Text = result.IsSuccess ? "设置已保存" : result.ErrorMessage ?? "保存失败";
            if (result.IsSuccess)
            {
                // On success the saved theme becomes what closing re-applies, the built settings
                // become the baseline for later builds, and the form is no longer dirty.
                _savedTheme = settings!.Theme;
                _loadedSettings = settings;
                ResetDirty();
                AnimateSaveButtonSuccess();
            }
            AnimateStatusIn();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            SaveStatus.Foreground = (Brush)FindResource("ErrorBrush");
            SaveStatus.Text = "保存失败，请重试。";
            AnimateStatusIn();
        }
        finally
        {
            UpdateSaveButtonState();
        }
    }

    // ------------------------------------------------------------------
    // Save button success feedback spring animation
    // ------------------------------------------------------------------

    private async void AnimateSaveButtonSuccess()
    {
        // Without client area animation the button keeps its normal look throughout.
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        // Each save success bumps the version. A delayed restore from an earlier save sees a newer
        // version and leaves the button alone; only the latest save restores it.
        var version = ++_saveSuccessVersion;
        // Taken once, before the first success look replaces them, so a save during an earlier
        // success look does not take that look as the original.
        var originalContent = _saveButtonContent ??= SaveButton.Content;
        var originalBackground = _saveButtonBackground ??= SaveButton.Background;

        // The success brush is cloned so the restore's colour animation runs on a private copy and
        // not on the shared resource.
        SaveButton.Content = "✓ 已保存";
        SaveButton.Background = ((SolidColorBrush)FindResource("SuccessBrush")).Clone();

        // Spring scale: 1.04 → 1.0 (BackEase for spring effect)
        PlaySaveButtonPop();

        // The success look is held for 1.2 s before being restored.
        await Task.Delay(1200);
        if (version != _saveSuccessVersion) return;
        SaveButton.Content = originalContent;
        // A window hidden during the delay gets its background back at once, with no fade.
        if (IsVisible) AnimateSaveButtonRestore(originalBackground);
        else SaveButton.Background = originalBackground;
    }

    /// <summary>
    /// Scales around the button's centre: up to 1.04 by 70 ms, then back to 1.0 by 250 ms with a
    /// BackEase of amplitude 0.3; one animation drives both axes.
    /// </summary>
    private void PlaySaveButtonPop()
    {
        var transform = new ScaleTransform(1, 1);
        SaveButton.RenderTransform = transform;
        SaveButton.RenderTransformOrigin = new Point(0.5, 0.5);

        var anim = new DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.04, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70)), new CubicEase
        {
            EasingMode = EasingMode.EaseOut
        }));
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250)), new BackEase
        {
            EasingMode = EasingMode.EaseOut,
            Amplitude = 0.3
        }));

        transform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>
    /// Removes the pop transform, fades the success brush's colour to the normal colour over 120
    /// ms, then puts the normal brush itself back. For a gradient brush the fade targets its last
    /// stop's colour before the full gradient returns; any other brush is restored at once.
    /// </summary>
    private void AnimateSaveButtonRestore(Brush? originalBackground)
    {
        SaveButton.RenderTransform = null;

        var brush = SaveButton.Background as SolidColorBrush;
        if (brush is null)
        {
            SaveButton.Background = originalBackground;
            return;
        }

        var originalColor = originalBackground switch
        {
            SolidColorBrush solidBrush => solidBrush.Color,
            LinearGradientBrush gradientBrush when gradientBrush.GradientStops.Count > 0
                => gradientBrush.GradientStops[^1].Color,
            _ => default(Color?)
        };

        if (originalColor is null)
        {
            SaveButton.Background = originalBackground;
            return;
        }

        var anim = new ColorAnimation(originalColor.Value, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        anim.Completed += (_, _) =>
        {
            SaveButton.Background = originalBackground;
        };
        brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
    }

    // SaveStatus soft fade-in
    private void AnimateStatusIn()
    {
        // The running fade is removed first so the Opacity set below takes effect.
        SaveStatus.BeginAnimation(OpacityProperty, null);
        if (SystemParameters.ClientAreaAnimation)
        {
            SaveStatus.Opacity = 0;
            SaveStatus.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }
        else
        {
            SaveStatus.Opacity = 1;
        }
    }

    // ThemeCombo SelectionChanged real-time theme preview
    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        // The constructor's initial selection does not re-apply the theme; after that, every pick
        // applies app-wide at once and is undone on close unless it was saved.
        if (_isInitializing) return;
        if (ThemeCombo.SelectedItem is not ThemeOption option) return;

        SystemTheme.Apply(Application.Current, option.Value);
    }

    private void TranslationProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        // The null check skips events raised while the window's elements are still being created.
        if (TencentCloudFields is not null)
        {
            // Showing a different card and rebuilding the language list changes the layout, so the
            // scroll offset is restored at Loaded priority, after layout has run.
            var scrollOffset = ContentScrollViewer?.VerticalOffset ?? 0;
            UpdateTranslationProviderFields();
            RebuildTargetLanguageOptions();
            if (scrollOffset > 0 && ContentScrollViewer is not null)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ContentScrollViewer.ScrollToVerticalOffset(scrollOffset));
        }
    }

    private void StartCaptureButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Transitions are switched off and the window is hidden before StartCaptureRequested is
        // raised.
        WindowEffects.SetTransitionsEnabled(this, false);
        Hide();
        StartCaptureRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CheckUpdatesButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        CheckUpdatesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenLanguageSettings_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The ms-settings URI opens the Windows region and language settings page, and it needs
        // shell execution to launch.
        Process.Start(new ProcessStartInfo("ms-settings:regionlanguage") { UseShellExecute = true });
    }

    private void TurboOcrCheck_Changed(object sender, RoutedEventArgs eventArgs)
    {
        UpdateOcrLanguageCheckEnabled();
    }

    private void UpdateOcrLanguageCheckEnabled()
    {
        // Guards against Checked events raised during XAML loading, before these elements exist.
        if (TurboOcrCheck is null || TurboModeOcrNote is null)
            return;

        var turboEnabled = TurboOcrCheck.IsChecked == true;
        // Turbo mode only disables the row checkboxes; their IsEnabled values stay, so the
        // disabled list saved does not change.
        foreach (var model in OcrLanguageList.Items.OfType<OcrLanguageUiModel>())
            model.SetCheckEnabled(!turboEnabled);
        TurboModeOcrNote.Visibility = turboEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void DownloadOcrModelButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The row comes from the clicked button's DataContext; without a download delegate,
        // nothing happens.
        if (sender is not FrameworkElement { DataContext: OcrLanguageUiModel model } || _ensureOcrModelAsync is null)
            return;

        model.SetDownloading();
        var progress = new Progress<double>(value =>
        {
            // Progress reports stop once the dispatcher has shut down; until then, each value
            // updates the row on the dispatcher thread.
            if (Dispatcher.HasShutdownFinished)
                return;

            Dispatcher.Invoke(() => model.UpdateProgress(value));
        });

        try
        {
            // After a download the whole list is refreshed when a refresh delegate exists, keeping
            // each row's enabled flag; otherwise only this row is marked ready.
            await _ensureOcrModelAsync(model.LanguageTag, progress, _lifetimeCancellation.Token);
            if (_refreshOcrModelStatuses is null)
            {
                model.SetReady();
                return;
            }

            RefreshOcrModelStatuses();
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            // A cancellation caused by closing the window returns the row to not installed; other
            // failures except OutOfMemoryException show the exception message on the row.
            model.SetNotInstalled();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            model.SetFailed(exception.Message);
        }
    }

    /// <summary>
    /// A failed or empty refresh leaves the current list as it is instead of clearing it.
    /// </summary>
    private void RefreshOcrModelStatuses()
    {
        if (_refreshOcrModelStatuses is null)
            return;

        IReadOnlyList<OcrLanguageModelStatus> statuses;
        try
        {
            statuses = _refreshOcrModelStatuses();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return;
        }

        if (statuses.Count > 0)
            ApplyOcrModelStatuses(statuses);
    }

    /// <summary>
    /// Rebuilds the rows from new statuses but keeps each listed tag's enabled flag, matched
    /// case-insensitively; tags not seen before start enabled. ToDictionary needs the current rows'
    /// tags to be distinct ignoring case. The new rows are hooked for dirty tracking and get the
    /// turbo state again.
    /// </summary>
    internal void ApplyOcrModelStatuses(IReadOnlyList<OcrLanguageModelStatus> statuses)
    {
        var enabledByTag = OcrLanguageList.Items
            .OfType<OcrLanguageUiModel>()
            .ToDictionary(model => model.LanguageTag, model => model.IsEnabled, StringComparer.OrdinalIgnoreCase);
        var models = statuses
            .Where(IsUserVisibleOcrModel)
            .Select(status => new OcrLanguageUiModel(
                status,
                enabledByTag.TryGetValue(status.LanguageTag, out var enabled) ? enabled : true))
            .ToList();
        TrackOcrModelEnableChanges(models);
        OcrLanguageList.ItemsSource = models;
        UpdateOcrLanguageCheckEnabled();
    }

    /// <summary>
    /// Keeps the saved disabled tags that are not in the list and adds every listed row that is
    /// unchecked, never includes the hidden enhanced and tiny tags, and removes duplicates ignoring
    /// case. Example: saved ja and ko, with ja listed and enabled and fr listed and disabled, gives
    /// ko and fr.
    /// </summary>
    private IReadOnlyList<string> CollectDisabledOcrModels()
    {
        var listedTags = OcrLanguageList.Items
            .OfType<OcrLanguageUiModel>()
            .Select(model => model.LanguageTag)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return _loadedSettings.DisabledOcrModels
            .Where(tag => !listedTags.Contains(tag))
            .Concat(OcrLanguageList.Items
                .OfType<OcrLanguageUiModel>()
                .Where(model => !model.IsEnabled)
                .Select(model => model.LanguageTag))
            .Where(tag =>
                !string.Equals(tag, OcrModelCatalog.EnhancedLanguageTag, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(tag, OcrModelCatalog.TinyLanguageTag, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The enhanced and tiny models never appear as rows, and so can never be disabled from this
    /// window.
    /// </summary>
    private static bool IsUserVisibleOcrModel(OcrLanguageModelStatus status) =>
        !string.Equals(status.LanguageTag, OcrModelCatalog.EnhancedLanguageTag, StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(status.LanguageTag, OcrModelCatalog.TinyLanguageTag, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Built-in statuses come first, then every downloadable model in the not-installed state.
    /// </summary>
    private static IReadOnlyList<OcrLanguageModelStatus> CreateDefaultOcrModelStatuses()
    {
        var statuses = OcrModelCatalog.BuiltInStatuses.ToList();
        statuses.AddRange(OcrModelCatalog.DownloadableModels.Select(definition =>
            OcrModelCatalog.CreateStatus(
                definition,
                OcrLanguageModelState.NotInstalled,
                0)));
        return statuses;
    }

    /// <summary>
    /// Points at the first field of the selected provider's group; Auto has no fields. Any other
    /// kind is an endpoint provider: the base URL box if it fails validation, else the model box,
    /// following the order of checks in TryCreateProvider.
    /// </summary>
    private FrameworkElement? GetProviderErrorTarget(TranslationProviderKind kind)
    {
        return kind switch
        {
            TranslationProviderKind.TencentCloud => TencentSecretIdBox,
            TranslationProviderKind.MicrosoftTranslator => MicrosoftSubscriptionKeyBox,
            TranslationProviderKind.BaiduGeneral => BaiduAppIdBox,
            TranslationProviderKind.Aliyun => AliyunAccessKeyIdBox,
            TranslationProviderKind.HuaweiCloud => HuaweiAccessKeyBox,
            TranslationProviderKind.Volcengine => VolcengineAccessKeyIdBox,
            TranslationProviderKind.NiuTrans => NiuTransApiKeyBox,
            TranslationProviderKind.Youdao => YoudaoAppKeyBox,
            TranslationProviderKind.Iflytek => IflytekAppIdBox,
            TranslationProviderKind.GoogleCloud => GoogleApiKeyBox,
            TranslationProviderKind.Yandex => YandexApiKeyBox,
            TranslationProviderKind.Auto => null,
            _ => EndpointValidator.TryValidate(BaseUrlTextBox.Text, out _, out _)
                ? ModelTextBox
                : BaseUrlTextBox
        };
    }

    private void ShowValidationTargetError(string message, FrameworkElement target)
    {
        // The containing page is selected first, so the target is visible before it takes focus.
        ShowPageContainingControl(target);

        // Hotkey errors appear in the recorder's own status line in the error colour; other errors
        // use the shared notice.
        if (ReferenceEquals(target, HotkeyRecorder))
        {
            HotkeyStatus.Foreground = (Brush)FindResource("ErrorBrush");
            HotkeyStatus.Text = message;
        }
        else if (ReferenceEquals(target, OpenSettingsHotkeyRecorder))
        {
            OpenSettingsHotkeyStatus.Foreground = (Brush)FindResource("ErrorBrush");
            OpenSettingsHotkeyStatus.Text = message;
        }
        else if (SettingsValidationNoticeText is not null)
        {
            SettingsValidationNoticeText.Text = message;
            SettingsValidationNotice.Visibility = Visibility.Visible;
        }

        if (target.Focus())
        {
            Keyboard.Focus(target);
        }

        // Scrolling into view is queued at Loaded priority, so it runs after the page switch has
        // laid out.
        if (target.IsLoaded)
        {
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(target.BringIntoView));
        }
    }

    /// <summary>
    /// Selects the first page whose visual tree holds the control, using the array position as the
    /// navigation index; a control in none of the pages leaves the selection alone.
    /// </summary>
    private void ShowPageContainingControl(FrameworkElement control)
    {
        for (int index = 0; index < SettingsPageCount; index++)
        {
            if (AllSettingsPages[index] is { } page && IsDescendantOf(page, control))
            {
                if (NavigationList.SelectedIndex != index)
                    NavigationList.SelectedIndex = index;
                return;
            }
        }
    }

    /// <summary>
    /// Walks visual parents from the candidate up; the candidate itself counts when it is the root.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject root, DependencyObject candidate)
    {
        var current = candidate;
        while (current is not null)
        {
            if (ReferenceEquals(current, root))
                return true;
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Validates in this order: provider fields, the main hotkey, then the open-settings hotkey
    /// when it is enabled; the first failure returns its message and leaves settings null. Fields
    /// the form does not edit are copied from _loadedSettings.
    /// </summary>
    private bool TryBuildSettings(out AppSettings? settings, out string? errorMessage)
    {
        settings = null;
        _validationTargetControl = null;
        if (!TryCreateProvider(out var provider, out errorMessage))
        {
            return false;
        }

        // A hotkey is valid only with at least one modifier and a key name that
        // HotkeyService.TryGetVirtualKey accepts.
        if (_pendingHotkeyModifiers == HotkeyModifiers.None
            || !HotkeyService.TryGetVirtualKey(_pendingHotkeyKey, out _))
        {
            _validationTargetControl = HotkeyRecorder;
            errorMessage = "请录制有效的全局快捷键。";
            return false;
        }

        if (EnableOpenSettingsHotkeyCheck.IsChecked == true)
        {
            if (_pendingOpenSettingsHotkeyModifiers == HotkeyModifiers.None
                || !HotkeyService.TryGetVirtualKey(_pendingOpenSettingsHotkeyKey, out _))
            {
                _validationTargetControl = OpenSettingsHotkeyRecorder;
                errorMessage = "请录制有效的打开设置快捷键。";
                return false;
            }

            // Both hotkeys may not be the same combination, compared by modifiers and key name
            // ignoring case.
            if (_pendingOpenSettingsHotkeyModifiers == _pendingHotkeyModifiers
                && string.Equals(_pendingOpenSettingsHotkeyKey, _pendingHotkeyKey, StringComparison.OrdinalIgnoreCase))
            {
                _validationTargetControl = OpenSettingsHotkeyRecorder;
                errorMessage = "打开设置快捷键不能与框选快捷键相同。";
                return false;
            }
        }

        var target = SelectedTargetLanguage;
        var saved = LanguageCatalog.Find(_loadedSettings.TargetLanguageCode);
        // With the automatic option, the saved code and name are kept and
        // UseAutomaticTargetLanguage is set. Example: saved ja with automatic picked keeps ja and
        // its saved name; picking fr stores fr with the option's name.
        settings = new AppSettings
        {
            OnboardingCompleted = _loadedSettings.OnboardingCompleted,
            BuyoutNoticeShown = _loadedSettings.BuyoutNoticeShown,
            EnableEnglishSpellingCorrection = _loadedSettings.EnableEnglishSpellingCorrection,
            UseAutomaticTargetLanguage = target.Code is null,
            TargetLanguageCode = target.Code ?? saved.Code,
            TargetLanguageName = target.Code is null ? saved.Name : target.Name,
            TranslationProvider = SelectedTranslationProvider,
            BaseUrl = BaseUrlTextBox.Text.Trim(),
            Model = ModelTextBox.Text.Trim(),
            MicrosoftRegion = MicrosoftRegionTextBox.Text.Trim(),
            HotkeyModifiers = _pendingHotkeyModifiers,
            HotkeyKey = _pendingHotkeyKey,
            EnableOpenSettingsHotkey = EnableOpenSettingsHotkeyCheck.IsChecked == true,
            OpenSettingsHotkeyModifiers = _pendingOpenSettingsHotkeyModifiers,
            OpenSettingsHotkeyKey = _pendingOpenSettingsHotkeyKey,
            MinimizeToTray = MinimizeToTrayCheck.IsChecked == true,
            StartWithWindows = StartWithWindowsCheck.IsChecked == true,
            Theme = ThemeCombo.SelectedItem is ThemeOption themeOption ? themeOption.Value : AppTheme.System,
            EnableTurboOcrMode = TurboOcrCheck.IsChecked == true,
            DisabledOcrModels = CollectDisabledOcrModels().ToList(),
            RecentTargetLanguages = _loadedSettings.RecentTargetLanguages.ToList()
        };
        errorMessage = null;
        return true;
    }

    /// <summary>
    /// Each provider kind requires its fields to be non-blank and builds its provider from trimmed
    /// values. Auto succeeds with a null provider, and any kind without its own branch is treated
    /// as an endpoint provider.
    /// </summary>
    private bool TryCreateProvider(out TranslationProvider? provider, out string? errorMessage)
    {
        provider = null;
        errorMessage = null;

        if (SelectedTranslationProvider == TranslationProviderKind.Auto)
        {
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.TencentCloud)
        {
            // 腾讯云：SecretId/SecretKey 可选；全部留空则使用官方翻译
            var hasId = !string.IsNullOrWhiteSpace(TencentSecretIdBox.Password);
            var hasKey = !string.IsNullOrWhiteSpace(TencentSecretKeyBox.Password);
            if (hasId || hasKey)
            {
                if (!hasId || !hasKey)
                {
                    errorMessage = "腾讯云 SecretId 和 SecretKey 需要同时填写，或全部留空使用官方翻译。";
                    return false;
                }
            }
            // Both fields blank also passes, and builds the provider with empty strings.
            provider = new TencentCloudTranslationProvider(TencentSecretIdBox.Password.Trim(), TencentSecretKeyBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.MicrosoftTranslator)
        {
            if (string.IsNullOrWhiteSpace(MicrosoftSubscriptionKeyBox.Password))
            {
                errorMessage = "请填写 Microsoft Translator 订阅密钥。";
                return false;
            }
            provider = new MicrosoftTranslatorProvider(MicrosoftSubscriptionKeyBox.Password.Trim(), MicrosoftRegionTextBox.Text.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.BaiduGeneral)
        {
            if (string.IsNullOrWhiteSpace(BaiduAppIdBox.Password) || string.IsNullOrWhiteSpace(BaiduSecretKeyBox.Password))
            {
                errorMessage = "请填写百度翻译 APPID 和密钥。";
                return false;
            }
            provider = new BaiduGeneralTranslationProvider(BaiduAppIdBox.Password.Trim(), BaiduSecretKeyBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.Aliyun)
        {
            if (string.IsNullOrWhiteSpace(AliyunAccessKeyIdBox.Password) || string.IsNullOrWhiteSpace(AliyunAccessKeySecretBox.Password))
            {
                errorMessage = "请填写阿里云 AccessKeyId 和 AccessKeySecret。";
                return false;
            }
            provider = new AliyunTranslationProvider(AliyunAccessKeyIdBox.Password.Trim(), AliyunAccessKeySecretBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.HuaweiCloud)
        {
            if (string.IsNullOrWhiteSpace(HuaweiAccessKeyBox.Password) || string.IsNullOrWhiteSpace(HuaweiSecretKeyBox.Password)
                || string.IsNullOrWhiteSpace(HuaweiProjectIdBox.Password))
            {
                errorMessage = "请填写华为云 AccessKey、SecretKey 和 ProjectId。";
                return false;
            }
            provider = new HuaweiTranslationProvider(HuaweiAccessKeyBox.Password.Trim(), HuaweiSecretKeyBox.Password.Trim(), HuaweiProjectIdBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.Volcengine)
        {
            if (string.IsNullOrWhiteSpace(VolcengineAccessKeyIdBox.Password) || string.IsNullOrWhiteSpace(VolcengineSecretAccessKeyBox.Password))
            {
                errorMessage = "请填写火山引擎 AccessKeyId 和 SecretAccessKey。";
                return false;
            }
            provider = new VolcengineTranslationProvider(VolcengineAccessKeyIdBox.Password.Trim(), VolcengineSecretAccessKeyBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.NiuTrans)
        {
            if (string.IsNullOrWhiteSpace(NiuTransAppIdBox.Password) || string.IsNullOrWhiteSpace(NiuTransApiKeyBox.Password))
            {
                errorMessage = "请填写小牛翻译 APPID 和 API-KEY。";
                return false;
            }
            // The constructor takes the API key first and the app id second.
            provider = new NiuTransTranslationProvider(NiuTransApiKeyBox.Password.Trim(), NiuTransAppIdBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.Youdao)
        {
            if (string.IsNullOrWhiteSpace(YoudaoAppKeyBox.Password) || string.IsNullOrWhiteSpace(YoudaoAppSecretBox.Password))
            {
                errorMessage = "请填写有道应用 ID 和应用密钥。";
                return false;
            }
            provider = new YoudaoTranslationProvider(YoudaoAppKeyBox.Password.Trim(), YoudaoAppSecretBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.Iflytek)
        {
            if (string.IsNullOrWhiteSpace(IflytekAppIdBox.Password) || string.IsNullOrWhiteSpace(IflytekApiKeyBox.Password)
                || string.IsNullOrWhiteSpace(IflytekApiSecretBox.Password))
            {
                errorMessage = "请填写讯飞 APPID、APIKey 和 APISecret。";
                return false;
            }
            provider = new IflytekTranslationProvider(IflytekAppIdBox.Password.Trim(), IflytekApiKeyBox.Password.Trim(), IflytekApiSecretBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.GoogleCloud)
        {
            if (string.IsNullOrWhiteSpace(GoogleApiKeyBox.Password))
            {
                errorMessage = "请填写 Google Cloud API Key。";
                return false;
            }
            provider = new GoogleCloudTranslationProvider(GoogleApiKeyBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        if (SelectedTranslationProvider == TranslationProviderKind.Yandex)
        {
            if (string.IsNullOrWhiteSpace(YandexApiKeyBox.Password))
            {
                errorMessage = "请填写 Yandex API Key。";
                return false;
            }
            provider = new YandexTranslationProvider(YandexApiKeyBox.Password.Trim());
            errorMessage = null;
            return true;
        }

        // The base URL must pass EndpointValidator; its message becomes the form error.
        if (!EndpointValidator.TryValidate(BaseUrlTextBox.Text, out _, out errorMessage))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(ModelTextBox.Text))
        {
            errorMessage = "模型名称不能为空。";
            return false;
        }

        // The API key is passed untrimmed and may be empty; BuildCredentials likewise keeps it
        // untrimmed.
        provider = new TranslationEndpoint(
            BaseUrlTextBox.Text.Trim(),
            ModelTextBox.Text.Trim(),
            ApiKeyBox.Password);
        // Cleared again, since TryValidate wrote this out parameter above.
        errorMessage = null;
        return true;
    }

    private void RebuildTargetLanguageOptions()
    {
        // Captured before the rebuild so the same language can be selected again in the new list.
        var code = (TargetLanguageModeCombo.SelectedItem as TargetLanguageOption)?.Code;

        var languages = TranslationProviderLanguageSupport.For(SelectedTranslationProvider);
        // Skips the rebuild when the entries after the automatic one already match the provider's
        // codes in order, so switching between providers with the same list leaves the combo and
        // its selection untouched.
        if (_targetLanguageOptions is { Count: > 0 } && _targetLanguageOptions.Skip(1).Select(option => option.Code)
                .SequenceEqual(languages.Select(language => language.Code)))
            return;

        var scrollOffset = ContentScrollViewer?.VerticalOffset ?? 0;
        _targetLanguageOptions =
        [
            new TargetLanguageOption(null, "自动（简体中文 → 英语，其他 → 简体中文）"),
            .. languages.Select(language => new TargetLanguageOption(language.Code, language.Name))
        ];
        TargetLanguageModeCombo.ItemsSource = _targetLanguageOptions;
        // The previous code is kept if the new provider offers it; otherwise zh-CN, then
        // automatic.
        TargetLanguageModeCombo.SelectedItem = FindTargetLanguageOption(code);
        UpdateTargetLanguageHint();

        // Replacing ItemsSource changes the layout, so the scroll offset is restored after layout
        // at Loaded priority.
        if (scrollOffset > 0 && ContentScrollViewer is not null)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ContentScrollViewer.ScrollToVerticalOffset(scrollOffset));
    }

    private void SelectSavedTargetLanguage(AppSettings settings)
    {
        // Returns when the list has not been built yet.
        if (_targetLanguageOptions is not { Count: > 0 })
        {
            return;
        }

        TargetLanguageModeCombo.SelectedItem = settings.UseAutomaticTargetLanguage
            ? _targetLanguageOptions[0]
            : FindTargetLanguageOption(settings.TargetLanguageCode);
    }

    /// <summary>
    /// A null code gives the automatic option. Otherwise the search is an exact match ignoring
    /// case, then zh-CN, then the automatic entry, then a new automatic option when no list exists.
    /// Example: ko with a provider that lacks ko gives zh-CN.
    /// </summary>
    private TargetLanguageOption FindTargetLanguageOption(string? code)
    {
        if (code is null)
        {
            return _targetLanguageOptions?[0] ?? new TargetLanguageOption(null, "自动");
        }

        return _targetLanguageOptions?.FirstOrDefault(option => option.Code?.Equals(code, StringComparison.OrdinalIgnoreCase) == true)
            ?? _targetLanguageOptions?.FirstOrDefault(option => option.Code == "zh-CN")
            ?? _targetLanguageOptions?[0]
            ?? new TargetLanguageOption(null, "自动");
    }

    private void UpdateTargetLanguageHint()
    {
        if (TargetLanguageHint is null)
        {
            return;
        }

        // The hint text depends on SupportNoteNeeded for the selected provider; the null check
        // covers calls before the element exists.
        TargetLanguageHint.Text = TranslationProviderLanguageSupport.SupportNoteNeeded(SelectedTranslationProvider)
            ? "不同供应商支持的语言不同，部分语言可能无法翻译。"
            : "腾讯机翻支持 15 种目标语言。";
    }

    /// <summary>
    /// With no selection, as early in the constructor, the provider reads as Auto.
    /// </summary>
    private TranslationProviderKind SelectedTranslationProvider =>
        TranslationProviderCombo.SelectedItem is TranslationProviderOption option
            ? option.Value
            : TranslationProviderKind.Auto;

    /// <summary>
    /// Falls back to the list's first (automatic) entry, then to a new automatic option, so callers
    /// never get null.
    /// </summary>
    private TargetLanguageOption SelectedTargetLanguage =>
        TargetLanguageModeCombo.SelectedItem as TargetLanguageOption
        ?? _targetLanguageOptions?.FirstOrDefault()
        ?? new TargetLanguageOption(null, "自动");

    private TranslationCredentials BuildCredentials()
    {
        // Arguments are positional and must follow the TranslationCredentials constructor order;
        // every secret except the first API key is trimmed.
        return new TranslationCredentials(
            ApiKeyBox.Password,
            TencentSecretIdBox.Password.Trim(),
            TencentSecretKeyBox.Password.Trim(),
            MicrosoftSubscriptionKeyBox.Password.Trim(),
            BaiduAppIdBox.Password.Trim(),
            BaiduSecretKeyBox.Password.Trim(),
            AliyunAccessKeyIdBox.Password.Trim(),
            AliyunAccessKeySecretBox.Password.Trim(),
            HuaweiAccessKeyBox.Password.Trim(),
            HuaweiSecretKeyBox.Password.Trim(),
            HuaweiProjectIdBox.Password.Trim(),
            VolcengineAccessKeyIdBox.Password.Trim(),
            VolcengineSecretAccessKeyBox.Password.Trim(),
            NiuTransApiKeyBox.Password.Trim(),
            NiuTransAppIdBox.Password.Trim(),
            YoudaoAppKeyBox.Password.Trim(),
            YoudaoAppSecretBox.Password.Trim(),
            IflytekAppIdBox.Password.Trim(),
            IflytekApiKeyBox.Password.Trim(),
            IflytekApiSecretBox.Password.Trim(),
            GoogleApiKeyBox.Password.Trim(),
            YandexApiKeyBox.Password.Trim());
    }

    private void UpdateTranslationProviderFields()
    {
        var kind = SelectedTranslationProvider;
        // Exactly one card is visible afterwards; any kind not listed here shows the endpoint
        // fields.
        var visibleCard = kind switch
        {
            TranslationProviderKind.Auto => AutoInfoCard,
            TranslationProviderKind.TencentCloud => TencentCloudFields,
            TranslationProviderKind.MicrosoftTranslator => MicrosoftTranslatorFields,
            TranslationProviderKind.BaiduGeneral => BaiduGeneralFields,
            TranslationProviderKind.Aliyun => AliyunFields,
            TranslationProviderKind.HuaweiCloud => HuaweiFields,
            TranslationProviderKind.Volcengine => VolcengineFields,
            TranslationProviderKind.NiuTrans => NiuTransFields,
            TranslationProviderKind.Youdao => YoudaoFields,
            TranslationProviderKind.Iflytek => IflytekFields,
            TranslationProviderKind.GoogleCloud => GoogleFields,
            TranslationProviderKind.Yandex => YandexFields,
            _ => OpenAiFields
        };

        foreach (var card in new[] { AutoInfoCard, TencentCloudFields, MicrosoftTranslatorFields, BaiduGeneralFields, OpenAiFields,
                                     AliyunFields, HuaweiFields, VolcengineFields, NiuTransFields, YoudaoFields,
                                     IflytekFields, GoogleFields, YandexFields })
        {
            card.Visibility = ReferenceEquals(card, visibleCard) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Auto has no connection test, so its test card is hidden.
        TestConnectionCard.Visibility = kind == TranslationProviderKind.Auto ? Visibility.Collapsed : Visibility.Visible;
        TranslationDescription.Text = TranslationProviderMetadata.Description(kind);
        // Clears the last test result so it is never shown under a different provider.
        ConnectionStatus.Text = string.Empty;

        // 新显示的字段卡片淡入；页面已向下滚动时将其滚入视口。
        if (!_isInitializing && visibleCard.Visibility == Visibility.Visible)
        {
            // After initialization, the new card fades in without sliding and is scrolled into
            // view when the page is scrolled down 8 px or more.
            AnimatePageIn(visibleCard, direction: 0);
            if (ContentScrollViewer is not null && ContentScrollViewer.VerticalOffset >= 8)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(visibleCard.BringIntoView));
        }
    }

    /// <summary>
    /// The recorder shows the pending hotkey: the new one after a recording, the unchanged one
    /// after a cancel. Only a completed recording marks the form dirty; conflicts are checked on
    /// save.
    /// </summary>
    private void FinishHotkeyRecording(bool cancelled)
    {
        _isRecordingHotkey = false;
        HotkeyRecorder.Content = HotkeyText.Format(_pendingHotkeyModifiers, _pendingHotkeyKey);
        HotkeyStatus.Text = cancelled ? "已取消" : "保存时将检测冲突";
        HotkeyRecorder.BorderBrush = (Brush)FindResource("DividerBrush");
        HotkeyRecorder.BorderThickness = new Thickness(1);
        if (!cancelled)
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// Same as FinishHotkeyRecording, for the open-settings hotkey.
    /// </summary>
    private void FinishOpenSettingsHotkeyRecording(bool cancelled)
    {
        _isRecordingOpenSettingsHotkey = false;
        OpenSettingsHotkeyRecorder.Content = HotkeyText.Format(_pendingOpenSettingsHotkeyModifiers, _pendingOpenSettingsHotkeyKey);
        OpenSettingsHotkeyStatus.Text = cancelled ? "已取消" : "保存时将检测冲突";
        OpenSettingsHotkeyRecorder.BorderBrush = (Brush)FindResource("DividerBrush");
        OpenSettingsHotkeyRecorder.BorderThickness = new Thickness(1);
        if (!cancelled)
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// Maps each WPF modifier flag to its HotkeyModifiers flag; Ctrl+Shift, for example, gives
    /// Control | Shift.
    /// </summary>
    private static HotkeyModifiers ToHotkeyModifiers(ModifierKeys modifiers)
    {
        var result = HotkeyModifiers.None;
        if (modifiers.HasFlag(ModifierKeys.Control)) result |= HotkeyModifiers.Control;
        if (modifiers.HasFlag(ModifierKeys.Alt)) result |= HotkeyModifiers.Alt;
        if (modifiers.HasFlag(ModifierKeys.Shift)) result |= HotkeyModifiers.Shift;
        if (modifiers.HasFlag(ModifierKeys.Windows)) result |= HotkeyModifiers.Windows;
        return result;
    }

    // Theme option record
    private sealed record ThemeOption(AppTheme Value, string Name)
    {
        /// <summary>
        /// The constructor's First lookup requires the saved theme to be one of these three values.
        /// </summary>
        public static IReadOnlyList<ThemeOption> All { get; } =
        [
            new(AppTheme.System, "跟随系统"),
            new(AppTheme.Light, "浅色"),
            new(AppTheme.Dark, "深色")
        ];
    }

    private sealed record TranslationProviderOption(TranslationProviderKind Value, string Name)
    {
        /// <summary>
        /// Built once per process, in DropdownOrder with display names; the constructor requires
        /// the saved provider to be among them.
        /// </summary>
        public static IReadOnlyList<TranslationProviderOption> All { get; } =
            TranslationProviderMetadata.DropdownOrder.Select(kind => new TranslationProviderOption(kind, TranslationProviderMetadata.DisplayName(kind))).ToArray();
    }

    /// <summary>
    /// A null Code means the automatic target language.
    /// </summary>
    private sealed record TargetLanguageOption(string? Code, string Name);
    /// <summary>
    /// Must equal the length of AllSettingsPages and the GetSettingsPage arms; it bounds the
    /// remembered page index and the page search.
    /// </summary>
    private const int SettingsPageCount = 4;
}
