/*
 * A three-page first-run wizard: the pages pick a target language, then a translation provider
 * with its credentials, then a global hotkey. The constructor fills every control from the saved
 * settings and credentials, and _step decides which page ShowStep shows and animates. Next checks
 * the provider page's fields and privacy checkbox before moving on. On the last page it checks the
 * hotkey, builds new settings and credentials from the controls, and awaits the supplied apply
 * callback, raising Completed and closing only when that succeeds. Changing the provider swaps the
 * visible credential panel and rebuilds the target-language list, and hotkey capture is a mode
 * that Window_PreviewKeyDown intercepts.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SnipLingo.Controls;
using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;
using SnipLingo.Infrastructure;
using SnipLingo.Models;
using SnipLingo.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SnipLingo.Windows;

internal partial class OnboardingWindow : Window
{
    /// <summary>
    /// Saved settings handed in. They seed the controls, supply the fallback target language, and
    /// provide the fields this wizard never edits, which are copied unchanged into the settings
    /// built on finish.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Applies the new settings and credentials. The window awaits it and closes only when the
    /// returned result reports success.
    /// </summary>
    private readonly Func<AppSettings, TranslationCredentials, Task<SettingsApplyResult>> _applySettingsAsync;
    /// <summary>
    /// Current page: 0 is language, 1 is translation provider, 2 is hotkey. Back clamps at 0, and
    /// Next stops incrementing at 2, where it submits instead.
    /// </summary>
    private int _step;
    /// <summary>
    /// True from a click on the recorder until a valid combination or Esc. While it is true,
    /// Window_PreviewKeyDown marks every key handled.
    /// </summary>
    private bool _isRecordingHotkey;
    /// <summary>
    /// Working hotkey, seeded from settings. It is replaced only when a valid combination is
    /// recorded and is checked again when Next submits.
    /// </summary>
    private HotkeyModifiers _hotkeyModifiers;
    private string _hotkeyKey;
    /// <summary>
    /// Rebuilt for each provider. Entry 0 is always the automatic option with a null Code, which
    /// FindTargetLanguageOption, SelectSavedTargetLanguage and SelectedTargetLanguage all rely on.
    /// </summary>
    private List<TargetLanguageOption>? _targetLanguageOptions;

    public OnboardingWindow(
        AppSettings settings,
        TranslationCredentials credentials,
        Func<AppSettings, TranslationCredentials, Task<SettingsApplyResult>> applySettingsAsync)
    {
        // Must run first: the named controls and the XAML Width, Height and minimum sizes only
        // exist after it, and ClampToWorkArea reads those sizes.
        InitializeComponent();
        ClampToWorkArea();
        _settings = settings;
        _applySettingsAsync = applySettingsAsync;
        _hotkeyModifiers = settings.HotkeyModifiers;
        _hotkeyKey = settings.HotkeyKey;
        // Order matters. At this point no provider is selected yet, so the list is built for
        // Auto. Setting the provider a few lines below raises SelectionChanged, which rebuilds
        // the list for the real provider; the saved language is chosen from that list.
        RebuildTargetLanguageOptions();
        TranslationProviderCombo.ItemsSource = TranslationProviderOption.All;
        // First throws if the saved provider is not among the dropdown options.
        TranslationProviderCombo.SelectedItem = TranslationProviderOption.All.First(option => option.Value == settings.TranslationProvider);
        // When the automatic flag is set this picks entry 0; otherwise it matches the saved code
        // with the fallbacks of FindTargetLanguageOption.
        SelectSavedTargetLanguage(settings);
        BaseUrlTextBox.Text = settings.BaseUrl;
        ModelTextBox.Text = settings.Model;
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
        HotkeyRecorder.Content = HotkeyText.Format(_hotkeyModifiers, _hotkeyKey);
        StartWithWindowsCheck.IsChecked = settings.StartWithWindows;
        WindowEffects.Configure(this, settings.Theme, useMicaBackdrop: false, hasCaption: true);
        // Called directly so the visible panel and description match the provider even if no
        // SelectionChanged was raised above.
        UpdateTranslationProviderFields();
    }

    /// <summary>
    /// Raised only after a successful apply, just before Close. Closing through the title-bar
    /// button never raises it.
    /// </summary>
    public event EventHandler? Completed;

    /// <summary>
    /// Jumps to the provider page without the checks Next performs; the default direction of 0
    /// means the page fades in without sliding.
    /// </summary>
    internal void ShowTranslationStepForPreview()
    {
        _step = 1;
        ShowStep();
    }

    /// <summary>
    /// Keeps the XAML size inside the work area with a 32px margin but never below the minimum
    /// size. Example: work area height 720, Height 800, MinHeight 500 gives min(800, max(500, 688))
    /// = 688.
    /// </summary>
    private void ClampToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        Width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 32));
        Height = Math.Min(Height, Math.Max(MinHeight, workArea.Height - 32));
    }

    private void BackButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Clamped so Back on page 0 stays there. The -1 makes the page slide in from 28px to the
        // left.
        _step = Math.Max(0, _step - 1);
        ShowStep(-1);
    }

    private async void NextButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Cleared first so an earlier error does not stay on screen after a successful step.
        ValidationText.Text = string.Empty;
        // Only the provider page has checks before advancing; the language page always moves on.
        if (_step == 1)
        {
            if (!TryValidateTranslationProvider(out var error))
            {
                ValidationText.Text = error;
                return;
            }
            if (PrivacyAcknowledgement.IsChecked != true)
            {
                ValidationText.Text = "请先确认数据处理方式";
                return;
            }
        }
        // Pages 0 and 1 only advance. From page 2 the code below validates and submits.
        if (_step < 2)
        {
            _step++;
            ShowStep(1);
            return;
        }
        // A hotkey needs at least one modifier and a key name that HotkeyService can map to a
        // virtual key.
        if (_hotkeyModifiers == HotkeyModifiers.None || !HotkeyService.TryGetVirtualKey(_hotkeyKey, out _))
        {
            ValidationText.Text = "请设置有效的全局快捷键";
            return;
        }
        // A null Code means automatic mode. The stored code and name then come from the saved
        // language looked up in LanguageCatalog, so a concrete language is still recorded.
        var selectedLanguage = SelectedTargetLanguage;
        var fallback = LanguageCatalog.Find(_settings.TargetLanguageCode);
        // Built fresh rather than copied: fields the wizard does not show come from _settings,
        // recent languages start empty, and OnboardingCompleted is set.
        var settings = new AppSettings
        {
            OnboardingCompleted = true,
            UseAutomaticTargetLanguage = selectedLanguage.Code is null,
            TargetLanguageCode = selectedLanguage.Code ?? fallback.Code,
            TargetLanguageName = selectedLanguage.Code is null ? fallback.Name : selectedLanguage.Name,
            TranslationProvider = SelectedTranslationProvider,
            BaseUrl = BaseUrlTextBox.Text.Trim(),
            Model = ModelTextBox.Text.Trim(),
            MicrosoftRegion = MicrosoftRegionTextBox.Text.Trim(),
            HotkeyModifiers = _hotkeyModifiers,
            HotkeyKey = _hotkeyKey,
            EnableOpenSettingsHotkey = _settings.EnableOpenSettingsHotkey,
            OpenSettingsHotkeyModifiers = _settings.OpenSettingsHotkeyModifiers,
            OpenSettingsHotkeyKey = _settings.OpenSettingsHotkeyKey,
            MinimizeToTray = _settings.MinimizeToTray,
            StartWithWindows = StartWithWindowsCheck.IsChecked == true,
            Theme = _settings.Theme,
            RecentTargetLanguages = []
        };
        // Disabled during the await so neither a second click nor Enter, which checks IsEnabled,
        // can start another apply.
        NextButton.IsEnabled = false;
        SettingsApplyResult result;
        try
        {
            result = await _applySettingsAsync(settings, BuildCredentials());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Reached for any exception except OutOfMemoryException, which propagates. A generic
            // message is shown and the window stays open for a retry.
            ValidationText.Text = "无法保存设置，请重试";
            return;
        }
        finally
        {
            // Runs on every path, including failure, so the user can try again.
            NextButton.IsEnabled = true;
        }
        // A failed result shows its own message, or a default one, and keeps the window open.
        if (!result.IsSuccess)
        {
            ValidationText.Text = result.ErrorMessage ?? "无法保存设置";
            return;
        }
        // Raised before Close, so handlers run while the window still exists.
        Completed?.Invoke(this, EventArgs.Empty);
        Close();
    }

    /// <summary>
    /// direction is -1 for Back, +1 for Next and 0 for none; AnimateStepIn multiplies it by 28px.
    /// </summary>
    private void ShowStep(int direction = 0)
    {
        // Only the page for _step is visible, and on the last page the Next button's caption
        // changes.
        LanguageStep.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
        TranslationStep.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        HotkeyStep.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = _step == 0 ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Content = _step == 2 ? "完成" : "下一步";
        StepDot1.Background = GetDotBrush(_step == 0);
        StepDot2.Background = GetDotBrush(_step == 1);
        StepDot3.Background = GetDotBrush(_step == 2);
        // Runs only when the system client-area animation setting is on; otherwise the dots just
        // change colour.
        if (SystemParameters.ClientAreaAnimation)
        {
            Border activeDot = _step switch
            {
                0 => StepDot1,
                1 => StepDot2,
                _ => StepDot3
            };
            // A new transform each call makes every pulse start from scale 1. The 0.5,0.5 origin
            // scales the dot around its centre: it grows to 1.35 by 70ms, then eases back to 1 by
            // 200ms with a slight overshoot.
            var dotScale = new ScaleTransform(1, 1);
            activeDot.RenderTransform = dotScale;
            activeDot.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            var pulse = new DoubleAnimationUsingKeyFrames();
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(
                1.35,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(
                1,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200)),
                new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.2 }));
            // One timeline drives both axes, so the dot grows uniformly.
            dotScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            dotScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        }
        // Cleared again so a message from the previous page is not shown on the new one.
        ValidationText.Text = string.Empty;
        Border visibleStep = _step switch
        {
            0 => LanguageStep,
            1 => TranslationStep,
            _ => HotkeyStep
        };
        AnimateStepIn(visibleStep, direction);
        AnimateStepContentStagger(visibleStep);
    }

    /// <summary>
    /// Looked up in application resources; FindResource throws if the key is missing.
    /// </summary>
    private static Brush GetDotBrush(bool active) =>
        (Brush)Application.Current.FindResource(active ? "AccentBrush" : "DividerBrush");

    /// <summary>
    /// Fades the page from 0 to 1 over 180ms and slides it from direction*28 to 0 over 220ms. For
    /// example, Next starts the page 28px to the right.
    /// </summary>
    private static void AnimateStepIn(FrameworkElement step, int direction)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            step.Opacity = 1;
            return;
        }
        var opacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // BeginAnimation replaces any running opacity animation on this page, so rapid clicks
        // restart the fade.
        step.BeginAnimation(OpacityProperty, opacity);
        var offsetX = direction * 28d;
        var transform = new TranslateTransform(offsetX, 0);
        step.RenderTransform = transform;
        var slide = new DoubleAnimation(offsetX, 0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        transform.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    /// <summary>
    /// Fades and lifts the direct children of the page's first logical child one after another.
    /// </summary>
    private void AnimateStepContentStagger(FrameworkElement step)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }
        // Takes the page's first logical child as its content panel. If there is none, the list is
        // empty and nothing animates.
        var contentPanel = LogicalTreeHelper.GetChildren(step).OfType<FrameworkElement>().FirstOrDefault();
        var items = contentPanel is null
            ? []
            : LogicalTreeHelper.GetChildren(contentPanel).OfType<FrameworkElement>().ToList();
        // Resets every child first. Removing the animation with null lets the local Opacity of 1
        // take effect, so children past the sixth, or ones cut off mid-animation on an earlier
        // visit, end fully visible.
        foreach (var item in items)
        {
            item.BeginAnimation(OpacityProperty, null);
            item.Opacity = 1;
            item.RenderTransform = null;
        }
        // At most six children animate, with delays of 0, 45, 90, 135, 180 and 225ms. Any later
        // children simply appear.
        var animated = Math.Min(items.Count, 6);
        for (var index = 0; index < animated; index++)
        {
            var item = items[index];
            var delay = TimeSpan.FromMilliseconds(45 * index);
            // Set to 0 before the delayed BeginTime, because until an animation starts the base
            // value shows, and the child would flash visible.
            item.Opacity = 0;
            // Each child starts 8px lower and rises into place over 200ms.
            var offset = new TranslateTransform(0, 8);
            item.RenderTransform = offset;
            var opacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
            {
                BeginTime = delay,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            item.BeginAnimation(OpacityProperty, opacity);
            var slide = new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(200))
            {
                BeginTime = delay,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            offset.BeginAnimation(TranslateTransform.YProperty, slide);
        }
    }

    /// <summary>
    /// On first load the whole window fades in over 220ms and scales from 0.97 to 1 over 260ms,
    /// unless client-area animation is off.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs eventArgs)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }
        var opacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        RootGrid.BeginAnimation(OpacityProperty, opacity);
        var scale = new ScaleTransform(0.97, 0.97);
        RootGrid.RenderTransform = scale;
        var spring = new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, spring);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, spring);
    }

    private void Window_StateChanged(object sender, EventArgs eventArgs)
    {
        var isMaximized = WindowState == WindowState.Maximized;
        // Glyph, tooltip and accessible name switch together, so they always describe the action
        // the button will perform next.
        MaximizeButton.Content = isMaximized ? "\uE923" : "\uE922";
        MaximizeButton.ToolTip = isMaximized ? "还原" : "最大化";
        System.Windows.Automation.AutomationProperties.SetName(MaximizeButton, isMaximized ? "还原" : "最大化");
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs eventArgs) =>
        WindowState = WindowState.Minimized;

    private void MaximizeButton_Click(object sender, RoutedEventArgs eventArgs) =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void CloseWindowButton_Click(object sender, RoutedEventArgs eventArgs) => Close();

    /// <summary>
    /// Enters recording mode and focuses the recorder. Keys are captured in Window_PreviewKeyDown,
    /// and recording ends in FinishRecording.
    /// </summary>
    private void HotkeyRecorder_Click(object sender, RoutedEventArgs eventArgs)
    {
        _isRecordingHotkey = true;
        HotkeyRecorder.Content = "请按新的快捷键…";
        HotkeyStatus.Text = "按 Esc 取消";
        HotkeyRecorder.BorderBrush = (Brush)FindResource("AccentBrush");
        HotkeyRecorder.BorderThickness = new System.Windows.Thickness(2);
        HotkeyRecorder.Focus();
    }

    /// <summary>
    /// Skipped while the named panels are not assigned yet, which is the case if the event fires
    /// during InitializeComponent. Panels update first, then the language list is rebuilt for the
    /// new provider, keeping the current language when the new list has it.
    /// </summary>
    private void TranslationProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        if (TencentCloudFields is not null)
        {
            UpdateTranslationProviderFields();
            RebuildTargetLanguageOptions();
        }
    }

    /// <summary>
    /// Checks only the selected provider's fields and returns from the first branch that matches.
    /// Every kind not listed below falls through to the endpoint and model checks at the end.
    /// </summary>
    private bool TryValidateTranslationProvider(out string? errorMessage)
    {
        // Auto also uses the Tencent boxes. Keys are optional but must be filled both or
        // neither, since leaving both empty means using the built-in quota.
        if (SelectedTranslationProvider is TranslationProviderKind.TencentCloud or TranslationProviderKind.Auto)
        {
            var hasSecretId = !string.IsNullOrWhiteSpace(TencentSecretIdBox.Password);
            var hasSecretKey = !string.IsNullOrWhiteSpace(TencentSecretKeyBox.Password);
            if (hasSecretId != hasSecretKey)
            {
                errorMessage = "腾讯云 SecretId 和 SecretKey 需要同时填写，或全部留空使用官方额度";
                return false;
            }
            errorMessage = null;
            return true;
        }
        // Only the subscription key is required; the region box is not checked.
        if (SelectedTranslationProvider == TranslationProviderKind.MicrosoftTranslator)
        {
            if (string.IsNullOrWhiteSpace(MicrosoftSubscriptionKeyBox.Password))
            {
                errorMessage = "请填写 Microsoft Translator 订阅密钥";
                return false;
            }
            errorMessage = null;
            return true;
        }
        if (SelectedTranslationProvider == TranslationProviderKind.BaiduGeneral)
        {
            if (string.IsNullOrWhiteSpace(BaiduAppIdBox.Password) || string.IsNullOrWhiteSpace(BaiduSecretKeyBox.Password))
            {
                errorMessage = "请填写百度翻译 APPID 和密钥";
                return false;
            }
            errorMessage = null;
            return true;
        }
        if (SelectedTranslationProvider == TranslationProviderKind.Aliyun)
        {
            if (string.IsNullOrWhiteSpace(AliyunAccessKeyIdBox.Password) || string.IsNullOrWhiteSpace(AliyunAccessKeySecretBox.Password))
            {
                errorMessage = "请填写阿里云 AccessKeyId 和 AccessKeySecret";
                return false;
            }
            errorMessage = null;
            return true;
        }
        if (SelectedTranslationProvider == TranslationProviderKind.HuaweiCloud)
        {
            if (string.IsNullOrWhiteSpace(HuaweiAccessKeyBox.Password) || string.IsNullOrWhiteSpace(HuaweiSecretKeyBox.Password) || string.IsNullOrWhiteSpace(HuaweiProjectIdBox.Password))
            {
                errorMessage = "请填写华为云 AccessKey、SecretKey 和 ProjectId";
                return false;
            }
            errorMessage = null;
            return true;
        }
        if (SelectedTranslationProvider == TranslationProviderKind.Volcengine)
        {
            if (string.IsNullOrWhiteSpace(VolcengineAccessKeyIdBox.Password) || string.IsNullOrWhiteSpace(VolcengineSecretAccessKeyBox.Password))
            {
                errorMessage = "请填写火山引擎 AccessKeyId 和 SecretAccessKey";
                return false;
            }
            errorMessage = null;
            return true;
        }
        if (SelectedTranslationProvider == TranslationProviderKind.NiuTrans)
        {
            if (string.IsNullOrWhiteSpace(NiuTransAppIdBox.Password) || string.IsNullOrWhiteSpace(NiuTransApiKeyBox.Password))
            {
                errorMessage = "请填写小牛翻译 APPID 和 API-KEY";
                return false;
            }
            errorMessage = null;
            return true;
        }
        if (SelectedTranslationProvider == TranslationProviderKind.Youdao)
        {
            if (string.IsNullOrWhiteSpace(YoudaoAppKeyBox.Password) || string.IsNullOrWhiteSpace(YoudaoAppSecretBox.Password))
            {
                errorMessage = "请填写有道应用 ID 和应用密钥";
                return false;
            }
            errorMessage = null;
            return true;
        }
        if (SelectedTranslationProvider == TranslationProviderKind.Iflytek)
        {
            if (string.IsNullOrWhiteSpace(IflytekAppIdBox.Password) || string.IsNullOrWhiteSpace(IflytekApiKeyBox.Password) || string.IsNullOrWhiteSpace(IflytekApiSecretBox.Password))
            {
                errorMessage = "请填写讯飞 APPID、APIKey 和 APISecret";
                return false;
            }
            errorMessage = null;
            return true;
        }
        if (SelectedTranslationProvider == TranslationProviderKind.GoogleCloud)
        {
            if (string.IsNullOrWhiteSpace(GoogleApiKeyBox.Password))
            {
                errorMessage = "请填写 Google Cloud API Key";
                return false;
            }
            errorMessage = null;
            return true;
        }
        if (SelectedTranslationProvider == TranslationProviderKind.Yandex)
        {
            if (string.IsNullOrWhiteSpace(YandexApiKeyBox.Password))
            {
                errorMessage = "请填写 Yandex API Key";
                return false;
            }
            errorMessage = null;
            return true;
        }
        // Reached by every kind the branches above do not handle, matching the default branch of
        // UpdateTranslationProviderFields. EndpointValidator's error text passes straight out
        // through errorMessage.
        if (!EndpointValidator.TryValidate(BaseUrlTextBox.Text, out _, out errorMessage))
            return false;
        if (string.IsNullOrWhiteSpace(ModelTextBox.Text))
        {
            errorMessage = "模型名称不能为空";
            return false;
        }
        errorMessage = null;
        return true;
    }

    private void RebuildTargetLanguageOptions()
    {
        // The code is read before the list is replaced, so the same language can be reselected
        // from the new list.
        var selectedCode = (TargetLanguageModeCombo.SelectedItem as TargetLanguageOption)?.Code;
        _targetLanguageOptions =
        [
            new TargetLanguageOption(null, "自动（简体中文 → 英语，其他 → 简体中文）")
        ];
        // The languages come from the provider's support table. A previous choice the new provider
        // lacks falls back as FindTargetLanguageOption describes.
        _targetLanguageOptions.AddRange(
            TranslationProviderLanguageSupport.For(SelectedTranslationProvider)
                .Select(language => new TargetLanguageOption(language.Code, language.Name)));
        TargetLanguageModeCombo.ItemsSource = _targetLanguageOptions;
        TargetLanguageModeCombo.SelectedItem = FindTargetLanguageOption(selectedCode);
        UpdateTargetLanguageHint();
    }

    private void SelectSavedTargetLanguage(AppSettings settings)
    {
        // Does nothing when no list has been built; the constructor builds one before calling
        // this.
        if (_targetLanguageOptions is null || _targetLanguageOptions.Count <= 0)
            return;
        TargetLanguageModeCombo.SelectedItem = settings.UseAutomaticTargetLanguage
            ? _targetLanguageOptions[0]
            : FindTargetLanguageOption(settings.TargetLanguageCode);
    }

    /// <summary>
    /// Lookup order: a null code gives the automatic entry. Otherwise it tries a case-insensitive
    /// code match, then the zh-CN entry, then entry 0, then a standalone automatic option. Example:
    /// "JA" matches "ja"; an unsupported code picks zh-CN if the provider offers it.
    /// </summary>
    private TargetLanguageOption FindTargetLanguageOption(string? code)
    {
        if (code is null)
            return _targetLanguageOptions?[0] ?? new TargetLanguageOption(null, "自动");
        return _targetLanguageOptions?.FirstOrDefault(option =>
                   option.Code?.Equals(code, StringComparison.OrdinalIgnoreCase) == true)
               ?? _targetLanguageOptions?.FirstOrDefault(option => option.Code == "zh-CN")
               ?? _targetLanguageOptions?[0]
               ?? new TargetLanguageOption(null, "自动");
    }

    private void UpdateTargetLanguageHint()
    {
        // Returns early while the hint control is not yet assigned, which is possible when it is
        // reached during construction.
        if (TargetLanguageHint is null)
            return;
        // The text depends on whether the provider's support table needs a note.
        TargetLanguageHint.Text = TranslationProviderLanguageSupport.SupportNoteNeeded(SelectedTranslationProvider)
            ? "不同供应商支持的语言不同，部分语言可能无法翻译。"
            : "腾讯机翻支持 15 种目标语言。";
    }

    /// <summary>
    /// With nothing selected, the provider reads as Auto.
    /// </summary>
    private TranslationProviderKind SelectedTranslationProvider =>
        (TranslationProviderCombo.SelectedItem as TranslationProviderOption)?.Value
        ?? TranslationProviderKind.Auto;

    /// <summary>
    /// Falls back to the first option, which is the automatic one, and then to a standalone
    /// automatic option. NextButton_Click treats any null Code as automatic.
    /// </summary>
    private TargetLanguageOption SelectedTargetLanguage =>
        TargetLanguageModeCombo.SelectedItem as TargetLanguageOption
        ?? _targetLanguageOptions?.FirstOrDefault()
        ?? new TargetLanguageOption(null, "自动");

    /// <summary>
    /// Arguments are positional and must follow the TranslationCredentials constructor order. Note
    /// that the NiuTrans key comes before its app id, and only ApiKeyBox is passed untrimmed.
    /// </summary>
    private TranslationCredentials BuildCredentials() =>
        new(ApiKeyBox.Password, TencentSecretIdBox.Password.Trim(), TencentSecretKeyBox.Password.Trim(), MicrosoftSubscriptionKeyBox.Password.Trim(), BaiduAppIdBox.Password.Trim(), BaiduSecretKeyBox.Password.Trim(),
            AliyunAccessKeyIdBox.Password.Trim(), AliyunAccessKeySecretBox.Password.Trim(),
            HuaweiAccessKeyBox.Password.Trim(), HuaweiSecretKeyBox.Password.Trim(), HuaweiProjectIdBox.Password.Trim(),
            VolcengineAccessKeyIdBox.Password.Trim(), VolcengineSecretAccessKeyBox.Password.Trim(),
            NiuTransApiKeyBox.Password.Trim(), NiuTransAppIdBox.Password.Trim(),
            YoudaoAppKeyBox.Password.Trim(), YoudaoAppSecretBox.Password.Trim(),
            IflytekAppIdBox.Password.Trim(), IflytekApiKeyBox.Password.Trim(), IflytekApiSecretBox.Password.Trim(),
            GoogleApiKeyBox.Password.Trim(), YandexApiKeyBox.Password.Trim());

    private void UpdateTranslationProviderFields()
    {
        // Kinds not listed fall to the OpenAiFields panel. A new provider's panel must be added
        // both here and to the array below, or it will never be shown or hidden correctly.
        var activePanel = SelectedTranslationProvider switch
        {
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
            TranslationProviderKind.Auto => AutoInfoCard,
            _ => OpenAiFields
        };
        // Hides every panel except the active one.
        foreach (var panel in new[] { AutoInfoCard, TencentCloudFields, MicrosoftTranslatorFields, BaiduGeneralFields, OpenAiFields, AliyunFields, HuaweiFields, VolcengineFields, NiuTransFields, YoudaoFields, IflytekFields, GoogleFields, YandexFields })
        {
            panel.Visibility = ReferenceEquals(panel, activePanel) ? Visibility.Visible : Visibility.Collapsed;
        }
        TranslationDescription.Text = TranslationProviderMetadata.Description(SelectedTranslationProvider);
        // Deferred to Loaded priority so BringIntoView runs after layout, when the newly visible
        // panel has a size.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(activePanel.BringIntoView));
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Outside recording, Enter acts as Next unless an open dropdown has focus, where Enter
        // picks an item, or Next is disabled during a save.
        if (!_isRecordingHotkey)
        {
            if (eventArgs.Key == Key.Enter && NextButton.IsEnabled && !IsInsideOpenComboBox())
            {
                NextButton_Click(NextButton, new RoutedEventArgs());
                eventArgs.Handled = true;
            }
            return;
        }
        // While recording, every key is handled so no other control reacts to it.
        eventArgs.Handled = true;
        if (eventArgs.Key == Key.Escape)
        {
            FinishRecording("已取消");
            return;
        }
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
        // A lone modifier press is ignored; recording waits for a non-modifier key while modifiers
        // are held.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or
            Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;
        // Modifiers are read at the moment the key goes down. If there are none, a message is
        // shown and recording continues.
        var modifiers = ToHotkeyModifiers(Keyboard.Modifiers);
        if (modifiers == HotkeyModifiers.None || key == Key.None)
        {
            HotkeyStatus.Text = "组合键至少包含一个修饰键";
            return;
        }
        _hotkeyModifiers = modifiers;
        // Stored as the Key enum name, which HotkeyService.TryGetVirtualKey must map when Next
        // submits. Example: Ctrl+Shift+T gives Control|Shift and "T".
        _hotkeyKey = key.ToString();
        FinishRecording("快捷键有效，完成时会检查冲突");
    }

    /// <summary>
    /// Leaves recording mode and restores the recorder's idle border. The label shows the current
    /// hotkey, which Esc leaves unchanged.
    /// </summary>
    private void FinishRecording(string status)
    {
        _isRecordingHotkey = false;
        HotkeyRecorder.Content = HotkeyText.Format(_hotkeyModifiers, _hotkeyKey);
        HotkeyStatus.Text = status;
        HotkeyRecorder.BorderBrush = (Brush)FindResource("DividerBrush");
        HotkeyRecorder.BorderThickness = new System.Windows.Thickness(1);
    }

    /// <summary>
    /// Walks visual parents from the focused element and returns true at the first ComboBox whose
    /// drop-down is open.
    /// </summary>
    private static bool IsInsideOpenComboBox()
    {
        DependencyObject? current = Keyboard.FocusedElement as DependencyObject;
        while (current is not null)
        {
            if (current is ComboBox { IsDropDownOpen: true })
                return true;
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Copies the four flags one by one from WPF's ModifierKeys. Example: Control|Alt maps to
    /// Control|Alt; any other bits are dropped.
    /// </summary>
    private static HotkeyModifiers ToHotkeyModifiers(ModifierKeys modifiers)
    {
        var result = HotkeyModifiers.None;
        if (modifiers.HasFlag(ModifierKeys.Control))
            result |= HotkeyModifiers.Control;
        if (modifiers.HasFlag(ModifierKeys.Alt))
            result |= HotkeyModifiers.Alt;
        if (modifiers.HasFlag(ModifierKeys.Shift))
            result |= HotkeyModifiers.Shift;
        if (modifiers.HasFlag(ModifierKeys.Windows))
            result |= HotkeyModifiers.Windows;
        return result;
    }

    /// <summary>
    /// Dropdown entry for a provider. All is built once, in DropdownOrder, with display names, and
    /// the constructor requires the saved provider to be in it.
    /// </summary>
    private sealed record TranslationProviderOption(TranslationProviderKind Value, string Name)
    {
        public static IReadOnlyList<TranslationProviderOption> All { get; } =
            TranslationProviderMetadata.DropdownOrder.Select(kind => new TranslationProviderOption(kind, TranslationProviderMetadata.DisplayName(kind))).ToArray();
    }

    /// <summary>
    /// A null Code stands for automatic target-language selection.
    /// </summary>
    private sealed record TargetLanguageOption(string? Code, string Name);
}
