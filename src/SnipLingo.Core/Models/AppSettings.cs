/*
 * Holds the user's settings, with JSON-serializable properties and built-in defaults. Normalize
 * repairs a loaded instance. Blank strings fall back to their defaults and are trimmed, and hotkey
 * keys are upper-cased. Undefined enum values are reset, and modifier flags are masked to Alt,
 * Control, Shift and Windows. Recent target languages are cleaned, de-duplicated and capped at
 * three. Callers should run Normalize after deserializing, because the JSON setters can assign
 * null or out-of-range values.
 */
using System.Text.Json.Serialization;
using SnipLingo.Core.Translation;

namespace SnipLingo.Core.Models;

public sealed class AppSettings
{
    public bool OnboardingCompleted { get; set; }
    public bool BuyoutNoticeShown { get; set; }
    private const string DefaultTargetLanguageCode = "zh-CN";
    private const string DefaultTargetLanguageName = "简体中文";
    private const string DefaultBaseUrl = "";
    private const string DefaultModel = "";
    private const string DefaultHotkeyKey = "T";
    private const string DefaultOpenSettingsHotkeyKey = "S";
    public string TargetLanguageCode { get; set; } = DefaultTargetLanguageCode;
    public string TargetLanguageName { get; set; } = DefaultTargetLanguageName;
    public bool UseAutomaticTargetLanguage { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public TranslationProviderKind TranslationProvider { get; set; } = TranslationProviderKind.Auto;
    public string BaseUrl { get; set; } = DefaultBaseUrl;
    public string Model { get; set; } = DefaultModel;
    public string MicrosoftRegion { get; set; } = string.Empty;
    public HotkeyModifiers HotkeyModifiers { get; set; } = HotkeyModifiers.Alt | HotkeyModifiers.Control;
    public string HotkeyKey { get; set; } = DefaultHotkeyKey;
    public bool EnableOpenSettingsHotkey { get; set; } = true;
    public HotkeyModifiers OpenSettingsHotkeyModifiers { get; set; } = HotkeyModifiers.Alt | HotkeyModifiers.Control;
    public string OpenSettingsHotkeyKey { get; set; } = DefaultOpenSettingsHotkeyKey;
    /// <summary>
    /// Written as the enum member's name instead of its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AppTheme Theme { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool EnableEnglishSpellingCorrection { get; set; } = true;
    public bool EnableTurboOcrMode { get; set; }
    public List<string> DisabledOcrModels { get; set; } = new();
    public List<TargetLanguage> RecentTargetLanguages { get; set; } = new();

    /// <summary>
    /// Normalize changes only fields whose values break these rules, and running it twice gives the
    /// same result as once.
    /// </summary>
    public void Normalize()
    {
        TargetLanguageCode = NormalizeRequired(TargetLanguageCode, DefaultTargetLanguageCode);
        TargetLanguageName = NormalizeRequired(TargetLanguageName, DefaultTargetLanguageName);
        // The defaults for BaseUrl and Model are empty, so here a blank value just becomes an
        // empty string, and other values are trimmed.
        BaseUrl = NormalizeRequired(BaseUrl, DefaultBaseUrl);
        Model = NormalizeRequired(Model, DefaultModel);
        MicrosoftRegion = (MicrosoftRegion ?? string.Empty).Trim();
        HotkeyKey = NormalizeRequired(HotkeyKey, DefaultHotkeyKey).ToUpperInvariant();
        OpenSettingsHotkeyKey = NormalizeRequired(OpenSettingsHotkeyKey, DefaultOpenSettingsHotkeyKey).ToUpperInvariant();
        if (!Enum.IsDefined(TranslationProvider))
        {
            TranslationProvider = TranslationProviderKind.Auto;
        }
        // Clearing any other bits means a stored number with unknown flags still yields a usable
        // combination of the four known modifiers.
        HotkeyModifiers &= HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.Windows;
        OpenSettingsHotkeyModifiers &= HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.Windows;
        if (!Enum.IsDefined(Theme))
        {
            Theme = AppTheme.System;
        }

        List<TargetLanguage> normalizedRecentLanguages = new(3);
        HashSet<string> recentLanguageCodes = new(StringComparer.OrdinalIgnoreCase);
        // Example: the entries ("zh-CN","A"), ("ZH-cn","B") and (" ja ","C") give ("zh-CN","A")
        // and ("ja","C"). The second entry's code matches the first while ignoring case, and the
        // first occurrence wins. Because || short-circuits, a code is recorded only when its name
        // is also non-blank. An entry with a blank name therefore does not block a later valid
        // entry with the same code.
        foreach (var recentLanguage in RecentTargetLanguages ?? [])
        {
            if (recentLanguage is null) continue;
            var code = recentLanguage.Code?.Trim();
            var name = recentLanguage.Name?.Trim();
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name) || !recentLanguageCodes.Add(code))
            {
                continue;
            }

            normalizedRecentLanguages.Add(new TargetLanguage(code, name));
            if (normalizedRecentLanguages.Count == 3)
            {
                break;
            }
        }
        RecentTargetLanguages = normalizedRecentLanguages;

        // If JSON has "disabledOcrModels": null, the setter assigns null.
        DisabledOcrModels ??= new List<string>();
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is null, empty or whitespace.
    /// </summary>
    private static string NormalizeRequired(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
