using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using SnipLingo.Core.Models;

namespace SnipLingo.Infrastructure;

/// <summary>
/// The light and dark palettes. Apply puts them into the application resources, where the windows
/// read them through DynamicResource and FindResource: AccentBrush, DividerBrush,
/// SecondaryTextBrush, ErrorBrush and SuccessBrush.
/// </summary>
internal static class SystemTheme
{
    private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// True when Windows shows apps dark (AppsUseLightTheme is 0). A missing key or value counts as
    /// light, the Windows default.
    /// </summary>
    public static bool IsDarkMode
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath);
            return key?.GetValue("AppsUseLightTheme") is int value && value == 0;
        }
    }

    /// <summary>System follows the Windows app mode as it is at the time of the call.</summary>
    internal static bool UsesDark(AppTheme theme) =>
        theme == AppTheme.Dark || (theme == AppTheme.System && IsDarkMode);

    /// <summary>
    /// Replaces the palette brushes; DynamicResource users update at once, FindResource users on
    /// their next lookup. The brushes are frozen, so callers that animate one clone it first.
    /// </summary>
    public static void Apply(Application application, AppTheme theme)
    {
        var dark = UsesDark(theme);
        SetBrush(application, "AccentBrush", dark ? "#4C8DFF" : "#2F7CF6");
        SetBrush(application, "DividerBrush", dark ? "#3A3C42" : "#E4E6EA");
        SetBrush(application, "SecondaryTextBrush", dark ? "#A4A9B3" : "#5F6673");
        SetBrush(application, "ErrorBrush", dark ? "#FF6B67" : "#C42B28");
        SetBrush(application, "SuccessBrush", dark ? "#4CC38A" : "#1F8A4C");
    }

    private static void SetBrush(Application application, string key, string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        application.Resources[key] = brush;
    }
}
