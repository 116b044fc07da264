using JiebaNet.Segmenter;

namespace SnipLingo.Core.Text;

/// <summary>
/// Extracts the jieba dictionary (embedded in this assembly from the jieba.NET package) to a local folder.
/// </summary>
public static class JiebaResourceExtractor
{
    // Bump this marker any time the bundled lexicon (or any of the extracted
    // resource file names) changes, so existing caches are refreshed instead
    // of silently reusing stale copies.
    private const string ResourceVersionMarker = "jieba-1.0.6-dict-only";
    private const string DictionaryFileName = "dict.txt";

    public static void EnsureResourcesExtracted(string resourcesDirectory)
    {
        var markerFile = Path.Combine(resourcesDirectory, "jieba-version.txt");
        // Matching marker means the dictionary was already extracted for this marker value and
        // extraction is skipped.
        if (File.Exists(markerFile)
            && File.ReadAllText(markerFile).Trim() == ResourceVersionMarker)
            return;

        var resourceName = $"JiebaNet.Segmenter.Resources.{DictionaryFileName}";
        using var stream = typeof(JiebaResourceExtractor).Assembly.GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException($"jieba 内嵌资源缺失: {DictionaryFileName}");
        // The marker is written last, so a failed copy leaves no marker and the next call extracts
        // again. The directory must already exist.
        using var file = File.Create(Path.Combine(resourcesDirectory, DictionaryFileName));
        stream.CopyTo(file);
        File.WriteAllText(markerFile, ResourceVersionMarker);
    }
}
