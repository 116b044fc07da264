/*
 * Persists AppSettings as indented JSON using the web serializer defaults. LoadAsync absorbs I/O,
 * access and parse errors. It then always runs Normalize on whatever it ends up with, so callers
 * only ever receive normalized settings. SaveAsync creates the folder first and then writes the
 * file.
 */
using System.IO;
using System.Text.Json;
using SnipLingo.Core.Models;

namespace SnipLingo.Infrastructure;

/// <summary>
/// Reads and writes settings.json in %LocalAppData%\SnipLingo. A missing or unreadable file
/// loads as default settings.
/// </summary>
internal sealed class AppSettingsStore
{
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;

    public AppSettingsStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SnipLingo"))
    {
    }

    public AppSettingsStore(string directory)
    {
        _settingsPath = Path.Combine(directory, "settings.json");
    }

    public async Task<AppSettings> LoadAsync()
    {
        AppSettings? settings = null;
        try
        {
            await using var stream = File.OpenRead(_settingsPath);
            settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // FileNotFoundException and DirectoryNotFoundException are IOExceptions too.
        }

        // A file that holds the JSON literal null also deserializes to null and gets defaults
        // here.
        settings ??= new AppSettings();
        settings.Normalize();
        return settings;
    }

    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // File.Create truncates any existing file before the new JSON is written.
        await using var stream = File.Create(_settingsPath);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions);
    }
}
