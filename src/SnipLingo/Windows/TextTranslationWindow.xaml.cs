/*
 * Provides a window where the user enters text, picks a target language and a machine or AI mode,
 * then translates it through the runtime. The constructor fills the language list and sets the
 * mode buttons from settings, and OnLoaded plays an entrance animation and places the capsule
 * thumb again once layout has given it a width. The translate button also cancels: while a request
 * runs, a click cancels the current token source, and each new request makes a fresh one. Results
 * fade in and failures go to the status line. OnClosed cancels and disposes whichever source is
 * current.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;
using SnipLingo.Services;

namespace SnipLingo.Windows;

internal partial class TextTranslationWindow : Window
{
    private readonly AppRuntime _runtime;
    /// <summary>
    /// Replaced at the start of each translation; a second click and OnClosed act on whatever
    /// source this field holds at that moment.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// True from the start of a request until its finally block, which turns the translate button
    /// into a cancel button.
    /// </summary>
    private bool _isTranslating;

    public TextTranslationWindow(
        AppRuntime runtime,
        TargetLanguage initialLanguage = null)
    {
        _runtime = runtime;
        InitializeComponent();

        // The default language is the explicit argument if one is given, otherwise the language
        // matching the saved code, otherwise the first catalog entry.
        var defaultLang = initialLanguage
            ?? LanguageCatalog.Find(runtime.Settings.TargetLanguageCode)
            ?? LanguageCatalog.Complete[0];
        LanguageCombo.ItemsSource = LanguageCatalog.Complete;
        LanguageCombo.SelectedItem = defaultLang;

        var isAi = runtime.Settings.TranslationProvider == TranslationProviderKind.OpenAiCompatible;
        MachineModeButton.IsChecked = !isAi;
        AiModeButton.IsChecked = isAi;
        SyncCapsuleThumb(isAi);

        UpdateCharCount();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The window animates in only when the system enables client-area animation; otherwise it
        // keeps its normal opacity and scale.
        if (SystemParameters.ClientAreaAnimation)
        {
            Opacity = 0;
            RootScale.ScaleX = 0.97;
            RootScale.ScaleY = 0.97;
            RootTranslate.Y = 6;
            var duration = TimeSpan.FromMilliseconds(240);

            var fade = new DoubleAnimation(0, 1, duration)
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            BeginAnimation(OpacityProperty, fade);

            var slide = new DoubleAnimation(6, 0, duration)
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            RootTranslate.BeginAnimation(TranslateTransform.YProperty, slide);

            // BackEase with amplitude 0.18 overshoots slightly past 1.0 before settling, so the
            // window swells a little as it grows from 97%.
            var scaleX = new DoubleAnimation(0.97, 1.0, duration)
            { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.18 } };
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);

            var scaleY = new DoubleAnimation(0.97, 1.0, duration)
            { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.18 } };
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
        }

        // Layout has run by now, so a 200-wide capsule in AI mode puts the thumb at X = 100.
        SyncCapsuleThumb(AiModeButton.IsChecked == true);
        SourceTextBox.Focus();
        SourceTextBox.CaretIndex = 0;
    }

    private void TranslationMode_Click(object sender, RoutedEventArgs e)
    {
        // The mode comes from which button raised the click; the machine branch below mirrors the
        // AI branch.
        var isAi = sender == AiModeButton;
        if (isAi)
        {
            // A click on the already-checked button unchecks it, so it is checked again; only the
            // transition to checked moves the thumb and clears the other button.
            if (AiModeButton.IsChecked == true)
            {
                MachineModeButton.IsChecked = false;
                AnimateCapsuleThumb(isAi: true);
            }
            else AiModeButton.IsChecked = true;
        }
        else
        {
            if (MachineModeButton.IsChecked == true)
            {
                AiModeButton.IsChecked = false;
                AnimateCapsuleThumb(isAi: false);
            }
            else MachineModeButton.IsChecked = true;
        }
    }

    private void SyncCapsuleThumb(bool isAi)
    {
        // Does nothing if either named element is missing.
        if (CapsuleGrid is null || ThumbTranslate is null) return;
        // With no measured width the thumb stays at 0 even for AI; the constructor runs before
        // layout, so OnLoaded syncs it again.
        ThumbTranslate.X = CapsuleGrid.ActualWidth <= 0 ? 0
            : (isAi ? CapsuleGrid.ActualWidth / 2 : 0);
    }

    private void AnimateCapsuleThumb(bool isAi)
    {
        if (CapsuleGrid is null || ThumbTranslate is null) return;
        // Without a measured width, the thumb jumps to a fixed offset of 60 instead of half the
        // width, and nothing is animated.
        if (CapsuleGrid.ActualWidth <= 0)
        {
            ThumbTranslate.X = isAi ? 60 : 0;
            return;
        }
        var toX = isAi ? CapsuleGrid.ActualWidth / 2 : 0;
        // The animation starts from the current X, so a 240-wide capsule slides to 120 for AI or
        // back to 0 over 200 ms.
        var anim = new DoubleAnimation(toX, TimeSpan.FromMilliseconds(200))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        ThumbTranslate.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    private void SourceTextBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateCharCount();

    private void UpdateCharCount()
    {
        // Counts the raw, untrimmed length, so spaces and newlines are included.
        if (CharCountText is not null)
            CharCountText.Text = $"{SourceTextBox.Text.Length} 字";
    }

    private async void TranslateButton_Click(object sender, RoutedEventArgs e)
    {
        // A click during a request only cancels it; that request's finally block restores the
        // button afterwards.
        if (_isTranslating) { _cts.Cancel(); return; }

        // The trimmed text is what gets sent, and input that is only whitespace is rejected with
        // an error.
        var source = SourceTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(source))
        {
            ShowStatus("请输入要翻译的文本。", isError: true);
            return;
        }

        if (LanguageCombo.SelectedItem is not TargetLanguage target)
        {
            ShowStatus("请选择目标语言。", isError: true);
            return;
        }

        // AI mode forces the OpenAiCompatible provider; machine mode uses the configured provider,
        // or NiuTrans when that is the OpenAiCompatible one.
        var provider = AiModeButton.IsChecked == true
            ? TranslationProviderKind.OpenAiCompatible
            : _runtime.Settings.TranslationProvider == TranslationProviderKind.OpenAiCompatible
                ? TranslationProviderKind.NiuTrans
                : _runtime.Settings.TranslationProvider;

        _isTranslating = true;
        _cts = new CancellationTokenSource();
        // The result is cleared at opacity 0 so that a success can fade it in.
        ResultTextBox.Opacity = 0;
        ResultTextBox.Text = string.Empty;
        ResultLabel.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Collapsed;
        TranslateButton.Content = "取消";
        try
        {
            // The await resumes on the UI thread, so the control updates below run where WPF
            // requires.
            var result = await _runtime.TranslateTextAsync(source, target, provider, null, _cts.Token);
            if (result.Success)
            {
                ResultTextBox.Text = result.TranslatedText;
                StatusText.Visibility = Visibility.Collapsed;
                ResultTextBox.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            else
            {
                // Falls back to a generic failure message when the result carries none.
                ShowStatus(result.ErrorMessage ?? "翻译失败，请重试。", isError: true);
            }
        }
        finally
        {
            // Runs on success, failure or exception, so the button always returns to its translate
            // label.
            _isTranslating = false;
            TranslateButton.Content = "翻译";
        }
    }

    private void ShowStatus(string message, bool isError)
    {
        StatusText.Text = message;
        // FindResource throws if the brush key is not in scope.
        StatusText.Foreground = (Brush)FindResource(isError ? "ErrorBrush" : "SecondaryTextBrush");
        StatusText.Visibility = Visibility.Visible;
        // Only non-error messages fade in; errors appear at once.
        if (!isError)
        {
            StatusText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosed(e);
    }
}
