/*
 * Post-processes OCR results with an English spelling corrector that is built lazily from a
 * dictionary word list and an optional idiom list in a resource directory. One lock guards both
 * the cached corrector and a failure flag, so a load is attempted at most once until ReleaseUnused
 * clears them. Apply returns the input untouched unless correction actually changed the text. The
 * prewarm methods only trigger that load ahead of first use.
 */
using System.IO;
using SnipLingo.Core.Text;
using SnipLingo.Models;

namespace SnipLingo.Services;

internal sealed class OcrTextPostProcessor
{
    internal const string DictionaryFileName = "en_words.txt";
    internal const string IdiomFileName = "english_idioms.txt";

    private readonly string _resourceDirectory;
    private EnglishSpellingCorrector? _englishCorrector;
    private bool _englishLoadFailed;
    private readonly object _englishGate = new();

    public OcrTextPostProcessor(string? resourceDirectory = null)
    {
        // With no directory given, the word lists are looked up next to the application's base
        // directory.
        _resourceDirectory = resourceDirectory ?? AppContext.BaseDirectory;
    }

    public void Prewarm()
    {
        GetEnglishCorrector();
    }

    public Task PrewarmAsync()
    {
        return Task.Run(GetEnglishCorrector);
    }

    public bool IsKnownWord(string word)
    {
        return GetEnglishCorrector()?.IsKnownWord(word) ?? false;
    }

    public void ReleaseUnused()
    {
        lock (_englishGate)
        {
            _englishCorrector = null;
            // Clearing the failure flag as well means the next call retries loading instead of
            // staying disabled.
            _englishLoadFailed = false;
        }
    }

    public OcrTextResult Apply(OcrTextResult result)
    {
        if (string.IsNullOrWhiteSpace(result.Text))
            return result;

        var text = result.Text;
        IReadOnlyList<float>? charConfidences = result.CharConfidences;
        var warnings = new List<string>(2);

        var englishCorrector = GetEnglishCorrector();
        if (englishCorrector is not null)
        {
            var correction = englishCorrector.Process(text);
            // Both conditions must hold, so a nonzero count whose output matches the input leaves
            // the result as it was.
            if (correction.ChangeCount > 0 && !string.Equals(correction.Text, text, StringComparison.Ordinal))
            {
                text = correction.Text;
                // The confidences belong to the uncorrected characters, so they are dropped rather
                // than left out of step with the new text.
                charConfidences = null;
                warnings.Add($"已自动修正 {correction.ChangeCount} 处英文拼写，请核对原文。");
            }
        }

        // No warning means nothing was corrected, so the original record is returned as is.
        if (warnings.Count == 0)
            return result;

        return result with
        {
            Text = text,
            WarningMessage = string.Join(" ", warnings),
            CharConfidences = charConfidences
        };
    }

    private EnglishSpellingCorrector? GetEnglishCorrector()
    {
        lock (_englishGate)
        {
            if (_englishCorrector is not null)
                return _englishCorrector;
            // A failed load is remembered, so later calls skip the file checks and return null
            // until ReleaseUnused resets the flag.
            if (_englishLoadFailed)
                return null;

            var dictionaryPath = Path.Combine(_resourceDirectory, DictionaryFileName);
            if (!File.Exists(dictionaryPath))
            {
                // Without the dictionary, correction is disabled; the idiom file, by contrast, may
                // be missing.
                _englishLoadFailed = true;
                return null;
            }

            try
            {
                var idiomPath = Path.Combine(_resourceDirectory, IdiomFileName);
                var idioms = File.Exists(idiomPath) ? File.ReadLines(idiomPath) : null;
                _englishCorrector = new EnglishSpellingCorrector(File.ReadLines(dictionaryPath), idioms);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _englishLoadFailed = true;
                return null;
            }

            return _englishCorrector;
        }
    }
}
