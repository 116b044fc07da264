/*
 * Tests that AppSettingsStore writes settings to settings.json in its directory and reads them
 * back, and that a missing, malformed, null or invalid file yields defaults instead of an
 * exception. Each test instance works in its own temporary directory, which Dispose removes.
 */
using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;
using SnipLingo.Infrastructure;

namespace SnipLingo.Tests;

public sealed class AppSettingsStoreTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance, and xUnit creates one instance per test, so tests never share a
    /// file.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "sniplingo-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task SavedSettingsLoadBack()
    {
        var store = new AppSettingsStore(_directory);
        var settings = new AppSettings
        {
            TranslationProvider = TranslationProviderKind.Youdao,
            Theme = AppTheme.Dark,
            HotkeyKey = "q",
            StartWithWindows = true,
            RecentTargetLanguages = [new TargetLanguage("ja", "日语")],
        };

        await store.SaveAsync(settings);
        // A separate store instance does the load, so the values have to come back through the
        // saved file.
        var loaded = await new AppSettingsStore(_directory).LoadAsync();

        Assert.Equal(TranslationProviderKind.Youdao, loaded.TranslationProvider);
        Assert.Equal(AppTheme.Dark, loaded.Theme);
        // The key is saved as q but loaded as Q, so it is upper-cased on the way through.
        Assert.Equal("Q", loaded.HotkeyKey);
        Assert.True(loaded.StartWithWindows);
        Assert.Equal(new TargetLanguage("ja", "日语"), Assert.Single(loaded.RecentTargetLanguages));
    }

    /// <summary>
    /// An unknown theme name is handled like malformed JSON or a literal null, and null content
    /// means no file is written at all.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("{\"theme\":\"Purple\"}")]
    public async Task MissingOrBrokenFileLoadsDefaults(string? content)
    {
        if (content is not null)
        {
            Directory.CreateDirectory(_directory);
            await File.WriteAllTextAsync(Path.Combine(_directory, "settings.json"), content);
        }

        var loaded = await new AppSettingsStore(_directory).LoadAsync();

        Assert.Equal(TranslationProviderKind.Auto, loaded.TranslationProvider);
        Assert.Equal("zh-CN", loaded.TargetLanguageCode);
        Assert.Equal("T", loaded.HotkeyKey);
        Assert.NotNull(loaded.DisabledOcrModels);
    }
}
