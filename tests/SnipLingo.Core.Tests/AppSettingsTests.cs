/*
 * Tests that AppSettings.Normalize repairs a settings object in place. Blank or null strings fall
 * back to defaults or to empty, text is trimmed, out-of-range enum values are reset, stray
 * modifier bits are cleared, null lists become empty and the recent-language list is cleaned. Each
 * test builds settings with an object initializer, calls Normalize once and then checks the
 * resulting properties.
 */
using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class AppSettingsTests
{
    [Fact]
    public void Normalize_repairs_blank_and_invalid_values()
    {
        // Each property is damaged in a different way: whitespace, null forced past nullability
        // with !, padding, lower case, and enum values cast from numbers the test treats as
        // invalid.
        var settings = new AppSettings
        {
            TargetLanguageCode = "  ",
            TargetLanguageName = null!,
            BaseUrl = "  https://api.example.com/v1 ",
            Model = " gpt-4o ",
            MicrosoftRegion = null!,
            HotkeyKey = " t ",
            OpenSettingsHotkeyKey = "",
            TranslationProvider = (TranslationProviderKind)99,
            HotkeyModifiers = HotkeyModifiers.Control | HotkeyModifiers.Shift | (HotkeyModifiers)48,
            OpenSettingsHotkeyModifiers = (HotkeyModifiers)16,
            Theme = (AppTheme)7,
            DisabledOcrModels = null!,
            RecentTargetLanguages = null!
        };

        settings.Normalize();

        Assert.Equal("zh-CN", settings.TargetLanguageCode);
        Assert.Equal("简体中文", settings.TargetLanguageName);
        Assert.Equal("https://api.example.com/v1", settings.BaseUrl);
        Assert.Equal("gpt-4o", settings.Model);
        Assert.Equal(string.Empty, settings.MicrosoftRegion);
        // The hotkey key is trimmed and upper-cased, so " t " becomes "T". An empty settings
        // hotkey key falls back to "S".
        Assert.Equal("T", settings.HotkeyKey);
        Assert.Equal("S", settings.OpenSettingsHotkeyKey);
        Assert.Equal(TranslationProviderKind.Auto, settings.TranslationProvider);
        // Only the extra bits added by the cast are cleared, so the named Control and Shift flags
        // survive. A value made only of such bits becomes None.
        Assert.Equal(HotkeyModifiers.Control | HotkeyModifiers.Shift, settings.HotkeyModifiers);
        Assert.Equal(HotkeyModifiers.None, settings.OpenSettingsHotkeyModifiers);
        Assert.Equal(AppTheme.System, settings.Theme);
        Assert.Empty(settings.DisabledOcrModels);
        Assert.Empty(settings.RecentTargetLanguages);
    }

    [Fact]
    public void Normalize_keeps_valid_choices()
    {
        // Valid choices must come through unchanged, so Normalize cannot simply reset every field
        // to its default.
        var settings = new AppSettings
        {
            TranslationProvider = TranslationProviderKind.OpenAiCompatible,
            Theme = AppTheme.Dark,
            HotkeyModifiers = HotkeyModifiers.Windows | HotkeyModifiers.Alt,
            DisabledOcrModels = ["latin"]
        };

        settings.Normalize();

        Assert.Equal(TranslationProviderKind.OpenAiCompatible, settings.TranslationProvider);
        Assert.Equal(AppTheme.Dark, settings.Theme);
        Assert.Equal(HotkeyModifiers.Windows | HotkeyModifiers.Alt, settings.HotkeyModifiers);
        Assert.Equal(["latin"], settings.DisabledOcrModels);
    }

    [Fact]
    public void Normalize_keeps_three_distinct_trimmed_recent_languages()
    {
        var settings = new AppSettings
        {
            RecentTargetLanguages =
            [
                null!,
                new(" en ", " English "),
                new("", "空代码"),
                new("ja", "  "),
                new("EN", "English again"),
                new("fr", "Français"),
                new("de", "Deutsch"),
                new("es", "Español")
            ]
        };

        settings.Normalize();

        // Trace: the null entry and the entries with a blank code or blank name are dropped, and "
        // en " is trimmed to en. "EN" is then dropped as a duplicate, so the code comparison
        // ignores case. fr and de fill the three slots, and es is cut off.
        Assert.Equal(
            [new TargetLanguage("en", "English"), new TargetLanguage("fr", "Français"), new TargetLanguage("de", "Deutsch")],
            settings.RecentTargetLanguages);
    }
}
