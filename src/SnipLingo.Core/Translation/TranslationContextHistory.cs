/*
 * Keeps recent source/translation pairs in memory for the next translation request, as a single
 * list with the newest entry first and at most 8 entries across all target languages. Add trims
 * and truncates both texts and replaces any earlier entry with the same source text and language.
 * It then inserts the new entry at the front and drops anything past the cap. GetForTargetLanguage
 * filters the list by language and reverses the matches so they run oldest to newest. Every member
 * that reads or changes the list takes the same lock, so calls from several threads do not
 * interleave.
 */
using System.Collections.Generic;
using System.Linq;

namespace SnipLingo.Core.Translation;

/// <summary>
/// 记录最近的译文，供下一轮翻译作为短语和术语一致性的参考。
/// 只保留内存中的有限条目，不写入磁盘。
/// </summary>
public sealed class TranslationContextHistory
{
    public const int MaximumEntryCount = 8;
    public const int MaximumStoredTextLength = 800;

    private readonly List<TranslationContextEntry> _entries = new();
    private readonly object _gate = new();

    public void Add(string sourceText, string translatedText, string targetLanguage)
    {
        // Blank or whitespace-only text on either side is ignored, so no empty pair is ever
        // stored.
        if (string.IsNullOrWhiteSpace(sourceText) || string.IsNullOrWhiteSpace(translatedText))
        {
            return;
        }

        // Trimming happens before truncation, so the 800-character limit counts only the trimmed
        // text, measured in UTF-16 chars.
        var source = Truncate(sourceText.Trim());
        var translated = Truncate(translatedText.Trim());
        // A null or blank language becomes the empty string, which matches the normalisation in
        // GetForTargetLanguage.
        var language = string.IsNullOrWhiteSpace(targetLanguage) ? string.Empty : targetLanguage.Trim();
        lock (_gate)
        {
            for (var index = 0; index < _entries.Count; index++)
            {
                // Source text must match exactly, case included, while the language ignores case.
                // Add keeps at most one entry per pair, so removing the first match is enough.
                if (string.Equals(_entries[index].SourceText, source, System.StringComparison.Ordinal)
                    && string.Equals(_entries[index].TargetLanguage, language, System.StringComparison.OrdinalIgnoreCase))
                {
                    _entries.RemoveAt(index);
                    break;
                }
            }

            _entries.Insert(0, new TranslationContextEntry(source, translated, language));
            if (_entries.Count > MaximumEntryCount)
            {
                // With 9 entries this removes 1 item starting at index 8, the oldest. Eviction
                // ignores language, so a busy language can push out another language's entries.
                _entries.RemoveRange(MaximumEntryCount, _entries.Count - MaximumEntryCount);
            }
        }
    }

    /// <summary>
    /// 返回同一目标语言的最近条目，按记录时间由旧到新排列。
    /// </summary>
    public IReadOnlyList<TranslationContextEntry> GetForTargetLanguage(string targetLanguage)
    {
        var language = string.IsNullOrWhiteSpace(targetLanguage) ? string.Empty : targetLanguage.Trim();
        lock (_gate)
        {
            // The filtered copy is made inside the lock, so callers get a snapshot that later Add
            // or Clear calls do not change.
            var forTarget = _entries.Where(entry => string.Equals(entry.TargetLanguage, language, System.StringComparison.OrdinalIgnoreCase)).ToList();
            forTarget.Reverse();
            return forTarget;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    private static string Truncate(string text)
        => text.Length > MaximumStoredTextLength
            ? text.Substring(0, MaximumStoredTextLength)
            : text;
}
