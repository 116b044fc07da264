using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnipLingo.App;
using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;
using SnipLingo.Infrastructure;
using SnipLingo.Models;
using SnipLingo.Windows;

namespace SnipLingo.Services;

/// <summary>
/// Renders a settings, first-run or result window off-screen into a PNG file so previews can be
/// produced without showing the window.
/// </summary>
internal static class PreviewRenderer
{
    /// <summary>
    /// Keywords in previewKind are matched case-insensitively and may combine, such as
    /// "onboarding-dark-translation-compact"; an unknown kind yields the default settings window.
    /// </summary>
    public static void Render(string previewKind, string outputPath)
    {
        // Fixed demo settings keep previews reproducible: the target language is always Simplified
        // Chinese, and only "tencent" and "dark" change the provider and theme.
        var settings = new AppSettings
        {
            OnboardingCompleted = true,
            TargetLanguageCode = "zh-CN",
            TargetLanguageName = "简体中文",
            TranslationProvider = previewKind.Contains("tencent", StringComparison.OrdinalIgnoreCase)
                ? TranslationProviderKind.TencentCloud
                : TranslationProviderKind.Auto,
            Theme = previewKind.Contains("dark", StringComparison.OrdinalIgnoreCase)
                ? AppTheme.Dark
                : AppTheme.Light
        };

        // The theme must be applied before the window is constructed so its resources resolve to
        // the chosen palette.
        SystemTheme.Apply(Application.Current, settings.Theme);

        Window window = CreatePreviewWindow(previewKind, settings);
        // "translation" takes precedence over "appearance" and "ocr"; a result window ignores both
        // page switches.
        if (previewKind.Contains("translation", StringComparison.OrdinalIgnoreCase))
        {
            if (window is MainWindow mainWindow)
            {
                mainWindow.ShowTranslationPage();
            }
            else if (window is OnboardingWindow onboardingWindow)
            {
                onboardingWindow.ShowTranslationStepForPreview();
            }
        }
        else if (previewKind.Contains("appearance", StringComparison.OrdinalIgnoreCase)
            || previewKind.Contains("ocr", StringComparison.OrdinalIgnoreCase))
        {
            if (window is MainWindow mainWindow)
            {
                mainWindow.ShowAppearancePageForPreview();
            }
        }

        // Compact sizes are set after page selection, so the chosen page is laid out at the
        // reduced size.
        if (previewKind.Contains("compact", StringComparison.OrdinalIgnoreCase))
        {
            window.Width = window is OnboardingWindow ? 500 : 640;
            window.Height = window is OnboardingWindow ? 320 : 330;
        }

        try
        {
            RenderWindowContent(window, outputPath);
        }
        finally
        {
            // Detaching the content releases the visual tree, since the preview window is never
            // shown or closed.
            window.Content = null;
        }
    }

    private static Window CreatePreviewWindow(string previewKind, AppSettings settings)
    {
        // The result window is prefilled with a sample OCR text and its translation, so no OCR or
        // network call happens.
        if (previewKind.StartsWith("result", StringComparison.OrdinalIgnoreCase))
        {
            var window = new ResultWindow(
                new System.Drawing.Rectangle(240, 180, 420, 180),
                new System.Drawing.Point(660, 360),
                TranslationProviderLanguageSupport.For(settings.TranslationProvider),
                LanguageCatalog.Find("zh-CN"),
                settings.Theme,
                true,
                settings.TranslationProvider,
                machineProviders: [TranslationProviderKind.TencentCloud, TranslationProviderKind.BaiduGeneral],
                completionLanguages: LanguageCatalog.Complete);
            window.ShowSuccess(
                new OcrTextResult(
                    "Translate any text on your screen without switching apps.",
                    "en-US",
                    false,
                    ["en-US", "zh-Hans-CN"],
                    "Windows OCR"),
                "无需切换应用，即可翻译屏幕上的任意文字。");
            return window;
        }

        if (previewKind.StartsWith("onboarding", StringComparison.OrdinalIgnoreCase))
        {
            // The apply callback always reports success, so the preview never saves real settings.
            return new OnboardingWindow(
                settings,
                EmptyCredentials(),
                static (_, _) => Task.FromResult(new SettingsApplyResult(true)));
        }

        // Both the apply and connection-test callbacks succeed immediately, keeping the preview
        // offline.
        return new MainWindow(
            settings,
            EmptyCredentials(),
            ["zh-Hans-CN", "en-US"],
            static (_, _) => Task.FromResult(new SettingsApplyResult(true)),
            static (_, _) => Task.FromResult(new ConnectionTestResult(true)));
    }

    private static TranslationCredentials EmptyCredentials()
    {
        return AppRuntime.EmptyTranslationCredentials;
    }

    private static void RenderWindowContent(Window window, string outputPath)
    {
        // A window whose content is not a FrameworkElement cannot be measured or arranged, so it
        // is rejected.
        if (window.Content is not FrameworkElement content)
        {
            throw new InvalidOperationException("预览窗口没有可渲染内容。");
        }

        // An unset Width is NaN; the preview then falls back to 900 by 600.
        var width = double.IsNaN(window.Width) || window.Width <= 0 ? 900d : window.Width;
        var height = double.IsNaN(window.Height) || window.Height <= 0 ? 600d : window.Height;
        content.Measure(new Size(width, height));
        // For windows that size to their content, the measured height is used but kept within the
        // window's MinHeight and MaxHeight.
        var renderHeight = window.SizeToContent.HasFlag(SizeToContent.Height)
            ? Math.Clamp(content.DesiredSize.Height, window.MinHeight, window.MaxHeight)
            : height;
        content.Arrange(new Rect(0, 0, width, renderHeight));
        content.UpdateLayout();

        // Sizes are rounded up and kept at least 1 pixel, because a zero-sized render target
        // cannot be created; 640.4 becomes 641.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(width));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(renderHeight));
        // At 96 DPI one device-independent unit is one pixel, so the image size matches the layout
        // size.
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        // Freezing makes the bitmap immutable before it is handed to the encoder.
        bitmap.Freeze();

        var fullPath = Path.GetFullPath(outputPath);
        // A root path has no directory name, and that case is reported as an invalid output path.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? throw new ArgumentException("预览输出路径无效。", nameof(outputPath)));

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // FileMode.Create overwrites any existing preview at the same path.
        using var stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
    }
}
