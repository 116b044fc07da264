/*
 * Recognizes text in a bitmap with the Windows offline OCR engine, trying several installed
 * recognizer languages and keeping the result that scores best. RecognizeAsync rescales the image
 * on a worker thread, re-encodes it once into a SoftwareBitmap, and runs one cached engine per
 * selected language group in turn. ScoreCandidate ranks the results by text volume plus a bonus
 * when the text holds the script expected for the candidate's language. IsLikelyLowConfidence then
 * checks the winner for small text, replacement characters or a close but dissimilar runner-up.
 * Engines are cached per tag under a lock and released together; the language-model methods do no
 * work.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using SnipLingo.Models;
using Windows.Graphics.Imaging;
using Windows.Globalization;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace SnipLingo.Services;

internal sealed class WindowsOcrService : ILocalOcrService, IDisposable
{
    /// <summary>
    /// Order sets priority: LanguagePriority returns the index of the first entry whose group
    /// matches a tag and the array length for any other tag, so Simplified Chinese sorts first and
    /// unlisted languages last.
    /// </summary>
    private static readonly string[] PreferredLanguagePrefixes =
    [
        "zh-Hans", "zh-Hant", "en", "ja", "ko"
    ];

    /// <summary>
    /// MaximumUpscale, TargetLongSide and MaximumPixelCount are the three bounds that NormalizeSize
    /// combines with the engine's own dimension limit.
    /// </summary>
    private const double MaximumUpscale = 3.0;
    private const int TargetLongSide = 2400;
    private const int MaximumPixelCount = 4_000_000;
    /// <summary>
    /// GetOrCreateEngine and ReleaseAllEngines both lock this, so a lookup, an engine creation and
    /// a clear of the cache never interleave.
    /// </summary>
    private readonly object _engineGate = new();
    /// <summary>
    /// Keyed by the full language tag, compared case-insensitively; engines are created on first
    /// use and kept until ReleaseAllEngines runs.
    /// </summary>
    private readonly Dictionary<string, OcrEngine> _engines = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> GetAvailableLanguageTags()
    {
        // OrderBy is stable, so tags of equal priority keep the order in which the engine reports
        // them.
        return
        [
            .. OcrEngine
                .AvailableRecognizerLanguages
                .Select(language => language.LanguageTag)
                .OrderBy(LanguagePriority)
        ];
    }

    public IReadOnlyList<OcrLanguageModelStatus> GetLanguageModelStatuses()
    {
        return [];
    }

    public Task EnsureLanguageModelAsync(
        string languageTag,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public void EnsureLanguageModelInBackground(string languageTag)
    {
    }

    public void EnsurePrimaryModelInBackground()
    {
    }

    public void ReleaseUnusedModels()
    {
        // Drops every cached engine, not only idle ones; the next recognition creates them again.
        ReleaseAllEngines();
    }

    public async Task<OcrTextResult> RecognizeAsync(Bitmap source, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Sorted by priority so that languages[0] is the best available language, which
        // SelectCandidateLanguages falls back to.
        var languages = OcrEngine.AvailableRecognizerLanguages
            .OrderBy(language => LanguagePriority(language.LanguageTag))
            .ToArray();
        if (languages.Length == 0)
        {
            throw new OcrUnavailableException("Windows 未安装可用的离线 OCR 语言包。", canInstall: true);
        }

        // The GDI+ scaling runs on the thread pool; the token only stops it from starting, hence
        // the check right after. The using disposes the scaled copy when the method ends.
        using var normalized = await Task
            .Run(() => NormalizeSize(source), cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // Converted once and shared by every engine call in the loop below.
        using var softwareBitmap = await ConvertToSoftwareBitmapAsync(normalized.Bitmap, cancellationToken);
        var candidates = new List<OcrCandidate>();
        foreach (var language in SelectCandidateLanguages(languages))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Null when no engine can be created for this language; that language is skipped
            // rather than failing the whole call.
            var engine = GetOrCreateEngine(language);
            if (engine is null)
            {
                continue;
            }

            // Engines run one after another, so the total time grows with the number of candidate
            // languages.
            var result = await engine.RecognizeAsync(softwareBitmap).AsTask(cancellationToken);
            candidates.Add(new OcrCandidate(
                language.LanguageTag,
                result,
                ReconstructText(result, language.LanguageTag),
                null));
        }

        // OrderByDescending is stable, so on equal scores the earlier candidate, which has the
        // higher language priority, wins; empty-text candidates score double.MinValue and sink.
        var rankedCandidates = candidates
            .OrderByDescending(candidate => ScoreCandidate(candidate))
            .ToArray();
        // The list is empty only when no engine could be created for any selected language.
        var best = rankedCandidates.FirstOrDefault()
            ?? throw new OcrUnavailableException("无法启动 Windows 离线 OCR 引擎。", canInstall: true);
        var text = best.Text.Trim();
        // The scale lets the word-height check measure in pixels of the original image.
        var isLikelyLowConfidence = IsLikelyLowConfidence(best, normalized.Scale, rankedCandidates);

        // Reports every installed tag, not only the ones that were tried.
        return new OcrTextResult(
            text,
            best.LanguageTag,
            isLikelyLowConfidence,
            [.. languages.Select(language => language.LanguageTag)],
            "Windows OCR",
            null,
            best.CharScores);
    }

    public void Dispose()
    {
        ReleaseAllEngines();
    }

    /// <summary>
    /// Creation happens inside the lock, so two calls for the same tag cannot both create an
    /// engine; a failed creation is not cached and is retried on every call.
    /// </summary>
    private OcrEngine? GetOrCreateEngine(Language language)
    {
        lock (_engineGate)
        {
            if (_engines.TryGetValue(language.LanguageTag, out var engine))
            {
                return engine;
            }

            var createdEngine = OcrEngine.TryCreateFromLanguage(language);
            if (createdEngine is not null)
            {
                _engines[language.LanguageTag] = createdEngine;
            }

            return createdEngine;
        }
    }

    private void ReleaseAllEngines()
    {
        lock (_engineGate)
        {
            foreach (var engine in _engines.Values)
            {
                CloseEngine(engine);
            }

            _engines.Clear();
        }
    }

    /// <summary>
    /// Finds a public parameterless Dispose, else Close, by reflection and invokes it; when the
    /// type has neither, the engine is simply dropped from the cache.
    /// </summary>
    private static void CloseEngine(OcrEngine engine)
    {
        var type = engine.GetType();
        var closeMethod = type.GetMethod("Dispose", Type.EmptyTypes)
            ?? type.GetMethod("Close", Type.EmptyTypes);
        closeMethod?.Invoke(engine, null);
    }

    /// <summary>
    /// Scale is the smallest of three limits. Example: 800x600 gives a target scale of min(3.0,
    /// 2400/800) = 3.0, but the pixel limit is sqrt(4,000,000/480,000) ≈ 2.887, so the image
    /// becomes 2309x1732 if the engine's dimension limit allows. The target limit is never below 1,
    /// so only the dimension and pixel limits shrink an image.
    /// </summary>
    private static NormalizedBitmap NormalizeSize(Bitmap source)
    {
        var maxAllowedDimension = (double)OcrEngine.MaxImageDimension;
        var dimensionLimitedScale = Math.Min(
            maxAllowedDimension / source.Width,
            maxAllowedDimension / source.Height);

        var longSide = Math.Max(source.Width, source.Height);
        var targetLimitedScale = Math.Max(
            1.0,
            Math.Min(MaximumUpscale, TargetLongSide / (double)longSide));

        var pixelLimitedScale = Math.Sqrt(
            MaximumPixelCount / ((double)source.Width * source.Height));
        var scale = Math.Min(
            dimensionLimitedScale,
            Math.Min(targetLimitedScale, pixelLimitedScale));

        // Scales within 1% of 1 skip resampling; the clone still gives the caller its own
        // premultiplied bitmap to dispose without touching the source.
        if (Math.Abs(scale - 1.0) <= 0.01)
        {
            return new NormalizedBitmap(
                source.Clone(
                    new Rectangle(0, 0, source.Width, source.Height),
                    PixelFormat.Format32bppPArgb),
                1.0);
        }

        // The floor of 1 keeps an extreme downscale from asking for a zero-sized bitmap.
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        var normalized = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(normalized);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.DrawImage(source, 0, 0, width, height);
        return new NormalizedBitmap(normalized, scale);
    }

    /// <summary>
    /// Round-trips through PNG in memory so BitmapDecoder can produce the Bgra8 premultiplied
    /// SoftwareBitmap the engine reads.
    /// </summary>
    private static async Task<SoftwareBitmap> ConvertToSoftwareBitmapAsync(
        Bitmap bitmap,
        CancellationToken cancellationToken)
    {
        using var encoded = new MemoryStream();
        bitmap.Save(encoded, ImageFormat.Png);
        var bytes = encoded.ToArray();

        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new global::Windows.Storage.Streams.DataWriter(stream))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync().AsTask(cancellationToken);
            await writer.FlushAsync().AsTask(cancellationToken);
            // Detaching before the writer is disposed keeps disposal of the writer from closing
            // the stream that is read next.
            writer.DetachStream();
        }

        // Rewinds past the written bytes so the decoder reads from the start.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(cancellationToken);
        return await decoder
            .GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied)
            .AsTask(cancellationToken);
    }

    /// <summary>
    /// Keeps only preferred groups, one language per group, in priority order. Example: en-US,
    /// en-GB, zh-Hans-CN, de-DE selects zh-Hans-CN and en-US; with only de-DE installed, the
    /// fallback returns de-DE alone.
    /// </summary>
    private static IReadOnlyList<Language> SelectCandidateLanguages(IReadOnlyList<Language> languages)
    {
        var selected = languages
            .Where(language => LanguagePriority(language.LanguageTag) < PreferredLanguagePrefixes.Length)
            .GroupBy(language => LanguageGroup(language.LanguageTag), StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderBy(language => LanguagePriority(language.LanguageTag))
                .First())
            .OrderBy(language => LanguagePriority(language.LanguageTag))
            .Take(PreferredLanguagePrefixes.Length)
            .ToArray();

        return selected.Length > 0 ? selected : [languages[0]];
    }

    private static double ScoreCandidate(OcrCandidate candidate)
    {
        var text = candidate.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return double.MinValue;
        }

        var hanCount = text.Count(IsHanCharacter);
        var kanaCount = text.Count(IsKanaCharacter);
        var hangulCount = text.Count(IsHangulCharacter);
        var latinCount = text.Count(IsLatinCharacter);
        var alphanumeric = text.Count(char.IsLetterOrDigit);
        var wordCount = candidate.Result.Lines.Sum(line => line.Words.Count);
        var replacementCount = text.Count(character => character == '\uFFFD');
        var score = Math.Min(alphanumeric, 500) * 4.0
            + Math.Min(wordCount, 100) * 2.0
            + Math.Min(candidate.Result.Lines.Count, 50) * 3.0
            - replacementCount * 100.0;

        // Arms are tested in order: Japanese text with kana earns the kana bonus, else the smaller
        // Han bonus; English earns its bonus only when no Han, kana or Hangul appears.
        return LanguageGroup(candidate.LanguageTag) switch
        {
            "zh-Hans" or "zh-Hant" when hanCount > 0 => score + 220 + Math.Min(hanCount, 100) * 8,
            "ja" when kanaCount > 0 => score + 320 + Math.Min(kanaCount, 100) * 10,
            "ja" when hanCount > 0 => score + 80 + Math.Min(hanCount, 100) * 3,
            "ko" when hangulCount > 0 => score + 320 + Math.Min(hangulCount, 100) * 10,
            "en" when latinCount > 0 && hanCount + kanaCount + hangulCount == 0 =>
                score + 60 + Math.Min(latinCount, 100) * 2,
            _ => score
        };
    }

    /// <summary>
    /// Flags the winner when any of three checks fires; empty text is never flagged.
    /// </summary>
    private static bool IsLikelyLowConfidence(
        OcrCandidate best,
        double scale,
        IReadOnlyList<OcrCandidate> rankedCandidates)
    {
        var text = best.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Dividing by the scale maps heights back to source pixels; the floor of 0.01 keeps the
        // division finite.
        var wordHeights = best.Result.Lines
            .SelectMany(line => line.Words)
            .Select(word => word.BoundingRect.Height / Math.Max(scale, 0.01))
            .Order()
            .ToArray();
        // Takes the element at Length/2, the upper middle value for even counts; with no words the
        // height check cannot fire.
        var medianHeight = wordHeights.Length == 0 ? double.MaxValue : wordHeights[wordHeights.Length / 2];
        var replacementCount = text.Count(character => character == '\uFFFD');
        // The runner-up is the first non-empty candidate after the winner.
        var alternative = rankedCandidates.Skip(1).FirstOrDefault(candidate =>
            !string.IsNullOrWhiteSpace(candidate.Text));
        // Example: scores 400 and 350 give a gap of 50 < 75; with similarity 0.5 < 0.70 the two
        // readings disagree, so the result is flagged.
        var lowGap = alternative is not null
            && ScoreCandidate(best) - ScoreCandidate(alternative) < 75
            && TextSimilarity(best.Text, alternative.Text) < 0.70;

        // Example: 60 characters allow max(1, 3) = 3 replacement characters, so 4 or more flag the
        // result.
        return medianHeight < 10
            || replacementCount > Math.Max(1, text.Length / 20)
            || lowGap;
    }

    /// <summary>
    /// Edit-distance similarity on normalized text capped at 256 characters, keeping two rows only.
    /// Example: "ABC" vs "ABD" has distance 1, giving 1 - 1/3 ≈ 0.667; either side empty gives 0.
    /// </summary>
    private static double TextSimilarity(string left, string right)
    {
        var normalizedLeft = NormalizeForComparison(left);
        var normalizedRight = NormalizeForComparison(right);
        if (normalizedLeft.Length == 0 || normalizedRight.Length == 0)
        {
            return 0;
        }

        normalizedLeft = normalizedLeft[..Math.Min(normalizedLeft.Length, 256)];
        normalizedRight = normalizedRight[..Math.Min(normalizedRight.Length, 256)];

        // The first row is the cost of building each prefix of the right string from an empty
        // string.
        var previous = Enumerable.Range(0, normalizedRight.Length + 1).ToArray();
        var current = new int[normalizedRight.Length + 1];
        for (var row = 1; row <= normalizedLeft.Length; row++)
        {
            current[0] = row;
            for (var column = 1; column <= normalizedRight.Length; column++)
            {
                var cost = normalizedLeft[row - 1] == normalizedRight[column - 1] ? 0 : 1;
                current[column] = Math.Min(
                    Math.Min(current[column - 1] + 1, previous[column] + 1),
                    previous[column - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, previous holds the last computed row.
        var distance = previous[normalizedRight.Length];
        return 1 - distance / (double)Math.Max(
            normalizedLeft.Length,
            normalizedRight.Length);
    }

    /// <summary>
    /// Keeps letters and digits in upper case, so spacing, punctuation and case do not affect
    /// similarity.
    /// </summary>
    private static string NormalizeForComparison(string text)
    {
        return new string(text
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// Example: "zh-TW" maps to group zh-Hant and returns 1; "de-DE" matches nothing and returns 5.
    /// </summary>
    private static int LanguagePriority(string languageTag)
    {
        for (var index = 0; index < PreferredLanguagePrefixes.Length; index++)
        {
            if (LanguageGroup(languageTag).Equals(
                    LanguageGroup(PreferredLanguagePrefixes[index]),
                    StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return PreferredLanguagePrefixes.Length;
    }

    /// <summary>
    /// Maps regional Chinese tags onto script groups and other preferred tags onto their prefix;
    /// any other tag is its own group, returned unchanged.
    /// </summary>
    private static string LanguageGroup(string languageTag)
    {
        if (languageTag.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase)
            || languageTag.StartsWith("zh-CN", StringComparison.OrdinalIgnoreCase)
            || languageTag.StartsWith("zh-SG", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-Hans";
        }

        if (languageTag.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
            || languageTag.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
            || languageTag.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
            || languageTag.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-Hant";
        }

        if (languageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            return "en";
        }

        if (languageTag.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
        {
            return "ja";
        }

        if (languageTag.StartsWith("ko", StringComparison.OrdinalIgnoreCase))
        {
            return "ko";
        }

        return languageTag;
    }

    /// <summary>
    /// These range checks test single UTF-16 chars, so a character stored as a surrogate pair is
    /// never counted by any of the four.
    /// </summary>
    private static bool IsHanCharacter(char character)
    {
        return character is >= '\u3400' and <= '\u9FFF'
            or >= '\uF900' and <= '\uFAFF';
    }

    private static bool IsKanaCharacter(char character)
    {
        return character is >= '\u3040' and <= '\u30FF';
    }

    private static bool IsHangulCharacter(char character)
    {
        return character is >= '\uAC00' and <= '\uD7AF';
    }

    private static bool IsLatinCharacter(char character)
    {
        return character is >= 'A' and <= 'Z'
            or >= 'a' and <= 'z';
    }

    /// <summary>
    /// For Chinese and Japanese, words are joined without spaces, except between adjacent Latin
    /// letters or digits: words "ABC", "12" and a Han word become "ABC 12" followed by the Han
    /// word. Other languages keep the engine's own text, and lines with no text are dropped.
    /// </summary>
    private static string ReconstructText(OcrResult result, string languageTag)
    {
        var group = LanguageGroup(languageTag);
        if (group is not ("zh-Hans" or "zh-Hant" or "ja"))
        {
            return result.Text;
        }

        var lines = new List<string>();
        foreach (var line in result.Lines)
        {
            var builder = new StringBuilder();
            foreach (var word in line.Words)
            {
                if (string.IsNullOrEmpty(word.Text))
                {
                    continue;
                }

                if (builder.Length > 0
                    && IsLatinWordCharacter(builder[^1])
                    && IsLatinWordCharacter(word.Text[0]))
                {
                    builder.Append(' ');
                }

                builder.Append(word.Text);
            }

            if (builder.Length > 0)
            {
                lines.Add(builder.ToString());
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Unlike IsLatinCharacter, digits count here, so "Windows" followed by "11" gets a space.
    /// </summary>
    private static bool IsLatinWordCharacter(char character)
    {
        return character is >= 'A' and <= 'Z'
            or >= 'a' and <= 'z'
            or >= '0' and <= '9';
    }

    private sealed record OcrCandidate(
        string LanguageTag,
        OcrResult Result,
        string Text,
        IReadOnlyList<float>? CharScores);

    /// <summary>
    /// Owns the scaled bitmap; Scale is the factor from the source to this bitmap, which
    /// IsLikelyLowConfidence uses to map word heights back.
    /// </summary>
    private sealed record NormalizedBitmap(Bitmap Bitmap, double Scale) : IDisposable
    {
        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }
}
